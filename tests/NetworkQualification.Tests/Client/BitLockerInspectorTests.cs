using NetworkQualification.Client;

namespace NetworkQualification.Tests.Client;

public class BitLockerInspectorTests
{
    /// <summary>
    /// This is the baseline system volume. Tests change only the field they test, using "with".
    /// </summary>
    private static readonly BitLockerVolumeReport EncryptedSystem = new(
        "C:", "OperatingSystem", "FullyEncrypted", "On", 100, "XTS-AES-256", ["TPM", "Numerical password"]);

    /// <summary>
    /// This payload gives "Protected", "Binding possible" and "Meets prerequisites" and no
    /// recommendations. It has UEFI, Secure Boot on, a GPT system disk and empty DMA and note
    /// lists.
    /// </summary>
    private static readonly BitLockerInspectionPayload Protected = new(
        "Windows 11 Pro", "10.0.22631", "LENOVO", "20XW", "UEFI", true, "GPT",
        new TpmReport(true, true, true, true, true, false, "INTC", "600.18"),
        [EncryptedSystem], [], [], []);

    private static DiskEncryptionReport Report(BitLockerInspectionPayload payload, params string[] notes) =>
        BitLockerInspector.BuildReport(payload, DateTimeOffset.UtcNow, notes);

    [Fact]
    public void AFullyEncryptedProtectedSystemVolumeIsProtected()
    {
        var report = Report(Protected);

        Assert.Equal("Protected", report.Assessment);
        Assert.Equal("Binding possible", report.Pcr7Configuration);
        Assert.Equal("Meets prerequisites", report.DeviceEncryptionSupport);
        Assert.Empty(report.Recommendations);
        Assert.Contains("C: (OperatingSystem): FullyEncrypted (100% encrypted), protection On, XTS-AES-256, key protectors: TPM, Numerical password.", report.Findings);
    }

    [Fact]
    public void SuspendedProtectionIsTheFirstThingToFix()
    {
        // A fully encrypted volume with protection off is reported as suspended. Resuming
        // protection must be the first recommendation.
        var report = Report(Protected with { Volumes = [EncryptedSystem with { ProtectionStatus = "Off" }] });

        Assert.Equal("Protection suspended", report.Assessment);
        Assert.StartsWith("Resume BitLocker protection on C:", report.Recommendations[0]);
    }

    [Fact]
    public void WithoutATpmDeviceEncryptionIsNotSupported()
    {
        // The TPM report is replaced with one that shows no TPM, and the volume is decrypted. The
        // TPM advice must come first.
        var report = Report(Protected with
        {
            Tpm = new TpmReport(false, null, null, null, null, null, null, null),
            Volumes = [EncryptedSystem with { VolumeStatus = "FullyDecrypted", ProtectionStatus = "Off", EncryptionPercentage = 0 }]
        });

        Assert.Equal("Not encrypted", report.Assessment);
        Assert.Equal("Not supported: TPM is not usable", report.DeviceEncryptionSupport);
        Assert.StartsWith("Turn on the TPM", report.Recommendations[0]);
        Assert.Contains("No TPM was found.", report.Findings);
    }

    [Fact]
    public void LegacyBiosWithMbrCannotBindPcr7()
    {
        // Both PCR7 prerequisites are broken here: legacy BIOS and an MBR disk. The disk
        // conversion must come first, and turning on encryption must come last.
        var report = Report(Protected with
        {
            FirmwareType = "Legacy BIOS",
            SecureBootEnabled = false,
            SystemDiskPartitionStyle = "MBR",
            Volumes = [EncryptedSystem with { VolumeStatus = "FullyDecrypted", ProtectionStatus = "Off" }]
        });

        Assert.Equal("Binding not possible", report.Pcr7Configuration);
        Assert.Equal("Not supported: PCR7 binding is not supported; the system disk is not GPT", report.DeviceEncryptionSupport);
        Assert.Equal("Convert the system disk to GPT with MBR2GPT, then switch the firmware from legacy BIOS to UEFI.", report.Recommendations[0]);
        Assert.Equal("Turn on device encryption or BitLocker for the system drive in Windows Settings.", report.Recommendations[^1]);
    }

    [Fact]
    public void DmaBusesAndOverridesAreReported()
    {
        // DMA findings do not change the assessment. Only the overrides produce a recommendation;
        // the blocking devices produce none.
        var report = Report(Protected with
        {
            DmaBlockingDevices = ["PCI Express Root Port"],
            DmaAllowedBusOverrides = [@"Dock (PCI\VEN_8086&DEV_A33C)"]
        });

        Assert.Equal("Protected", report.Assessment);
        Assert.Equal("Not supported: un-allowed DMA capable bus/device(s) detected", report.DeviceEncryptionSupport);
        Assert.Contains(@"DMA allowed-bus overrides are configured: Dock (PCI\VEN_8086&DEV_A33C).", report.Findings);
        Assert.Equal(["Ask IT to review the DMA allowed-bus overrides; the listed buses bypass DMA protection."], report.Recommendations);
    }

    [Fact]
    public void WhatWasNotReadStaysUnknown()
    {
        // Every field that could not be read is null, and no volumes are listed.
        var unread = new BitLockerInspectionPayload("Windows 11 Pro", null, null, null, "UEFI", null, null,
            new TpmReport(null, null, null, null, null, null, null, null), [], ["System disk could not be read: denied"]);

        var report = Report(unread, "administrator approval is needed");

        Assert.Equal("Encryption status unknown", report.Assessment);
        // Values that depend on unread data stay null instead of being guessed.
        Assert.Null(report.Pcr7Configuration);
        Assert.Null(report.DeviceEncryptionSupport);
        Assert.Null(report.Tpm.Present);
        Assert.Contains("TPM status is unknown.", report.Findings);
        // Notes from the payload come first, followed by the notes passed to BuildReport, in that
        // order.
        Assert.Equal(["System disk could not be read: denied", "administrator approval is needed"], report.InspectionNotes);
    }

    [Fact]
    public async Task TheWorkerWritesOnlyWhereTheLauncherAsks()
    {
        // This is a random file in a fresh temp folder that no launcher asked for. The worker must
        // return 1 and leave the file uncreated.
        var outside = Path.Combine(Directory.CreateTempSubdirectory().FullName, $"bitlocker-{Guid.NewGuid():N}.json");

        Assert.Equal(1, await BitLockerInspector.RunElevatedWorkerAsync(outside));
        Assert.False(File.Exists(outside));
    }
}
