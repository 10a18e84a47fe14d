using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public static class HardwareInspector
{
    public static HardwareSnapshot Capture() => throw new NotImplementedException("HardwareInspector is filled by issue 5.");
}
