/*
 * Stand-in for the camera vendor's utility library (CyUtilsLib64): the waitable result events
 * that the simulated GigE camera's grabber signals. See cy_object.h.
 */
#include "cy_object.h"

void *CyResultEvent_Init(int aManualReset, int aSignaled)
{
    return cy_event_new(aManualReset, aSignaled);
}

unsigned CySynchro_WaitUntilSignaledEx(void *aHandle, unsigned aTime)
{
    if (aHandle == NULL)
        return CY_INVALID_ARGUMENT;
    return cy_event_wait((CyEventObj *)aHandle, aTime);
}
