/* Stand-in for the XInput controller DLL (xinput1_4.dll), built as libxinput1_4.so next to the
 * installer so GamepadCapture runs under Mono on what a tester writes. The file named by
 * LSA_XINPUT_STATE holds one line per pad slot, 0 to 3: "buttons leftTrigger rightTrigger", the
 * button mask as XInput reports it (A = 4096, RB = 512, ...) and the triggers from 0 to 255. A slot
 * with no line, or no file at all, is a pad that isn't connected. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    unsigned short wButtons;
    unsigned char bLeftTrigger;
    unsigned char bRightTrigger;
    short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
} XINPUT_GAMEPAD;

typedef struct {
    unsigned int dwPacketNumber;
    XINPUT_GAMEPAD Gamepad;
} XINPUT_STATE;

#define ERROR_SUCCESS 0u
#define ERROR_DEVICE_NOT_CONNECTED 1167u

unsigned int XInputGetState(unsigned int dwUserIndex, XINPUT_STATE *pState)
{
    const char *path = getenv("LSA_XINPUT_STATE");
    FILE *file;
    char line[128];
    unsigned int slot = 0, buttons, left, right;
    static unsigned int packet;

    if (pState == NULL || dwUserIndex > 3) return ERROR_DEVICE_NOT_CONNECTED;
    if (path == NULL || (file = fopen(path, "r")) == NULL) return ERROR_DEVICE_NOT_CONNECTED;
    while (fgets(line, sizeof line, file) != NULL)
    {
        if (slot++ != dwUserIndex) continue;
        left = right = 0;
        if (sscanf(line, "%u %u %u", &buttons, &left, &right) < 1) break;
        fclose(file);
        memset(pState, 0, sizeof *pState);
        pState->dwPacketNumber = ++packet;
        pState->Gamepad.wButtons = (unsigned short)buttons;
        pState->Gamepad.bLeftTrigger = (unsigned char)left;
        pState->Gamepad.bRightTrigger = (unsigned char)right;
        return ERROR_SUCCESS;
    }
    fclose(file);
    return ERROR_DEVICE_NOT_CONNECTED;
}
