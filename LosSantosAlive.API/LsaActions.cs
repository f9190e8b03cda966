/*
 * Holds the fixed set of action names that the API doc ties to LsaApi.ExecuteAction, as string
 * constants. Callers pass one of these in a request's action field, and GetAll returns them
 * together as one list. The constant values, not the member names, are the strings that travel
 * with a request. So each value must stay exactly as written, casing included, and each constant
 * must also appear in GetAll.
 */
using LosSantosAlive.API.Internal;
using LosSantosAlive.API.Models;
using Rage;

namespace LosSantosAlive.API
{
    /// <summary>
    /// Predefined action names accepted by <see cref="LsaApi.ExecuteAction(LsaActionRequest)"/>.
    /// </summary>
    public static class LsaActions
    {
        /// <summary>
        /// Being const, each value is copied into any consumer assembly when that assembly is
        /// compiled. Changing a value here has no effect on an already built consumer plugin until
        /// it is recompiled.
        /// </summary>
        public const string Follow = "Follow";
        public const string Approach = "Approach";
        public const string WalkAwayFrom = "WalkAwayFrom";
        public const string StopAndFace = "StopAndFace";
        public const string FleeFrom = "FleeFrom";

        /// <summary>
        /// These two, like the names above, pair a movement with a target, which a request supplies
        /// as a target ped or vehicle.
        /// </summary>
        public const string WalkBackwardsTo = "WalkBackwardsTo";
        public const string TurnAwayFrom = "TurnAwayFrom";

        /// <summary>
        /// Combat actions. The API doc describes these only as names, and nothing here limits which
        /// peds may use them.
        /// </summary>
        public const string Attack = "Attack";
        public const string FireOnceAt = "FireOnceAt";
        public const string AimAt = "AimAt";

        /// <summary>
        /// Item hand-offs come in opposite pairs, such as give and take. Adding one side of a pair
        /// does not add the other.
        /// </summary>
        public const string GiveItemTo = "GiveItemTo";
        public const string TakeItemFrom = "TakeItemFrom";

        public const string TakeWeaponFrom = "TakeWeaponFrom";
        public const string GiveWeaponTo = "GiveWeaponTo";

        /// <summary>
        /// Posture pairs such as PutHandsUp and LowerHands, or Kneel and StandUp, are separate
        /// names. Undoing one needs its partner sent as a request of its own.
        /// </summary>
        public const string PutHandsUp = "PutHandsUp";
        public const string LowerHands = "LowerHands";
        public const string Kneel = "Kneel";
        public const string StandUp = "StandUp";
        public const string SitOnGround = "SitOnGround";

        public const string EquipWeapon = "EquipWeapon";
        public const string UnequipWeapon = "UnequipWeapon";

        /// <summary>
        /// ResumeActivity and WaitHere carry no target in their names. The convenience
        /// ExecuteAction overload that takes only a ped and an action sends them with an empty
        /// parameter.
        /// </summary>
        public const string ResumeActivity = "ResumeActivity";
        public const string WaitHere = "WaitHere";

        public const string WalkTo = "WalkTo";

        /// <summary>
        /// StopDrivingEvasively and StopFollowing cancel a matching earlier action by name. They
        /// are ordinary entries here with no link to that action in code.
        /// </summary>
        public const string DriveTo = "DriveTo";
        public const string DriveEvasively = "DriveEvasively";
        public const string StopDrivingEvasively = "StopDrivingEvasively";
        public const string BeginDriving = "BeginDriving";

        public const string ExitVehicle = "ExitVehicle";
        public const string EnterPassengerSeat = "EnterPassengerSeat";
        public const string EnterBackSeat = "EnterBackSeat";
        public const string EnterDriverSeat = "EnterDriverSeat";

        public const string FollowVehicle = "FollowVehicle";
        public const string StopFollowing = "StopFollowing";
        public const string OpenVehicleCargo = "OpenVehicleCargo";
        public const string LeanAgainstVehicle = "LeanAgainstVehicle";
        public const string TurnOffEngine = "TurnOffEngine";

        /// <summary>
        /// PerformActivity and PerformActivityWithItem share a prefix but are distinct strings.
        /// Code that compares names must use exact equality, not prefix matching.
        /// </summary>
        public const string PerformActivity = "PerformActivity";
        public const string PerformActivityWithItem = "PerformActivityWithItem";
        public const string UseHeldItem = "UseHeldItem";
        public const string DiscardHeldItem = "DiscardHeldItem";

        /// <summary>
        /// The member is spelled GiveIdTo but its value is "GiveIDTo". Anything comparing against
        /// the text should use this constant, not a typed string.
        /// </summary>
        public const string GiveIdTo = "GiveIDTo";
        public const string GiveWeaponPermitTo = "GiveWeaponPermitTo";
        public const string GiveFishingPermitTo = "GiveFishingPermitTo";
        public const string GiveHuntingPermitTo = "GiveHuntingPermitTo";
        public const string GiveVehicleDocumentsTo = "GiveVehicleDocumentsTo";
        public const string GiveAllDocumentsTo = "GiveAllDocumentsTo";

        public const string SubmitToSearch = "SubmitToSearch";
        public const string SubmitToBreathalyzer = "SubmitToBreathalyzer";
        public const string SubmitToDrugSwab = "SubmitToDrugSwab";
        public const string PerformHorizontalGazeTest = "PerformHorizontalGazeTest";
        public const string PerformWalkAndTurnTest = "PerformWalkAndTurnTest";
        public const string PerformOneLegStandTest = "PerformOneLegStandTest";
        public const string SubmitToArrest = "SubmitToArrest";
        public const string SubmitToTintTest = "SubmitToTintTest";
        public const string AcceptCitation = "AcceptCitation";
        public const string PlaceTrafficCones = "PlaceTrafficCones";

        /// <summary>
        /// Request names share one block with the other names. GetAll makes no split between
        /// ped-facing and dispatch-style actions.
        /// </summary>
        public const string RequestBackup = "RequestBackup";
        public const string RequestPersonCheck = "RequestPersonCheck";
        public const string RequestVehicleCheck = "RequestVehicleCheck";

        /// <summary>
        /// The final block closes the list. GetAll ends with InitiateFelonyStop, in the same order
        /// as the declarations.
        /// </summary>
        public const string PullOver = "PullOver";
        public const string ApproachStoppedDriver = "ApproachStoppedDriver";
        public const string Arrest = "Arrest";
        public const string Seat = "Seat";
        public const string Search = "Search";
        public const string SearchVehicle = "SearchVehicle";
        public const string TestEvidence = "TestEvidence";
        public const string InitiateFelonyStop = "InitiateFelonyStop";

        /// <summary>
        /// Builds a new array on every call, so a caller may sort or change the result without
        /// affecting later calls. A constant added above is missing from this list until it is also
        /// written into the initializer below.
        /// </summary>
        public static string[] GetAll()
        {
            return new string[]
            {
                Follow,
                Approach,
                WalkAwayFrom,
                StopAndFace,
                FleeFrom,
                WalkBackwardsTo,
                TurnAwayFrom,

                Attack,
                FireOnceAt,
                AimAt,

                GiveItemTo,
                TakeItemFrom,
                TakeWeaponFrom,
                GiveWeaponTo,

                PutHandsUp,
                LowerHands,
                Kneel,
                StandUp,
                SitOnGround,

                EquipWeapon,
                UnequipWeapon,

                ResumeActivity,
                WaitHere,

                WalkTo,

                DriveTo,
                DriveEvasively,
                StopDrivingEvasively,
                BeginDriving,

                ExitVehicle,
                EnterPassengerSeat,
                EnterBackSeat,
                EnterDriverSeat,

                FollowVehicle,
                StopFollowing,
                OpenVehicleCargo,
                LeanAgainstVehicle,
                TurnOffEngine,

                PerformActivity,
                PerformActivityWithItem,
                UseHeldItem,
                DiscardHeldItem,

                GiveIdTo,
                GiveWeaponPermitTo,
                GiveFishingPermitTo,
                GiveHuntingPermitTo,
                GiveVehicleDocumentsTo,
                GiveAllDocumentsTo,

                SubmitToSearch,
                SubmitToBreathalyzer,
                SubmitToDrugSwab,
                PerformHorizontalGazeTest,
                PerformWalkAndTurnTest,
                PerformOneLegStandTest,
                SubmitToArrest,
                SubmitToTintTest,
                AcceptCitation,
                PlaceTrafficCones,

                RequestBackup,
                RequestPersonCheck,
                RequestVehicleCheck,

                PullOver,
                ApproachStoppedDriver,
                Arrest,
                Seat,
                Search,
                SearchVehicle,
                TestEvidence,
                InitiateFelonyStop
            };
        }
    }
}
