using System;
using Rage;

namespace LosSantosAlive.API.Internal
{
    /// <summary>Finds live entities by the text of their handle, the id used on the wire.</summary>
    internal static class RageEntityResolver
    {
        public static Ped FindPedByHandleString(string id) => Find(World.GetAllPeds, id);

        public static Vehicle FindVehicleByHandleString(string id) => Find(World.GetAllVehicles, id);

        /// <summary>
        /// Lists every entity of the kind on each call. Null for a blank id, an entity that no longer
        /// exists, or any error while listing.
        /// </summary>
        private static T Find<T>(Func<T[]> all, string id) where T : Entity
        {
            id = (id ?? "").Trim();
            if (id.Length == 0) return null;
            try
            {
                foreach (T entity in all())
                {
                    if (entity != null && entity.Exists() &&
                        string.Equals(entity.Handle.ToString(), id, StringComparison.OrdinalIgnoreCase)) return entity;
                }
            }
            catch { }
            return null;
        }
    }
}
