/*
 * Adds household usage to the device minutes the server has not yet accepted, then subtracts that
 * from the budget, never going below zero. With budget 60, household 20, device 15 and accepted
 * 10, that leaves 35.
 */
namespace Gates.Core;

public static class UsageMath
{
    public static int EffectiveUsed(int householdMinutes, int deviceMinutes, int acceptedDeviceMinutes)
        => householdMinutes + Math.Max(0, deviceMinutes - acceptedDeviceMinutes);

    public static int Remaining(int budget, int householdMinutes, int deviceMinutes, int acceptedDeviceMinutes)
        => Math.Max(0, budget - EffectiveUsed(householdMinutes, deviceMinutes, acceptedDeviceMinutes));
}
