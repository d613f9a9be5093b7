/*
 * Checks the storage and memory inventory built from WMI data read from a JSON file in the
 * repository, and that the Windows storage provider checks print no failures.
 */
using QuateRen.SensorHost;

namespace QuateRen.Tests;

public class StorageTests
{
    [Fact]
    public void StorageSectionComesFromTheWmiStandIn()
    {
        // The variable must be set before Inventory runs so collection reads the repository's
        // wmi.json rather than live WMI.
        Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", HostCollectorTests.RepoFile("stubs/data/wmi.json"));
        var inventory = StorageMerge.Inventory();
        var convenience = ConvenienceBuilder.BuildWithWindowsInventory([], inventory, false, "sealed controller probe unavailable");

        // Disks are keyed by DiskNumber, and the ! assumes every entry has one; a null would throw
        // here.
        var storage = convenience.Storage.ToDictionary(d => d.DiskNumber!.Value);
        Assert.Equal([0, 1, 2], storage.Keys.Order());
        Assert.Equal(("C", "NVMe", "SSD", 932d), (storage[0].DriveLetters, storage[0].BusType, storage[0].MediaType, storage[0].TotalSpaceGB));
        Assert.Equal(("D", "SATA", "HDD", 3726d), (storage[1].DriveLetters, storage[1].BusType, storage[1].MediaType, storage[1].TotalSpaceGB));
        Assert.Equal(58.8, storage[0].UsedSpacePercent);

        var mirror = storage[2];
        Assert.Equal(("M", "Spaces", "complete"), (mirror.DriveLetters, mirror.BusType, mirror.MemberAttributionState));
        Assert.Equal(1536, mirror.FreeSpaceGB);
        // The sequence is compared in order, so the members must come back as Slot 2 then Slot 3.
        Assert.Equal(["Slot 2", "Slot 3"], mirror.Members.Select(m => m.PhysicalLocation));
        Assert.All(mirror.Members, m => Assert.Equal("windows-storage-spaces-association", m.RelationshipProvenance));
        // One member reports a warning, so the mirror rolls up to warning.
        Assert.Equal("warning", mirror.HealthState);
        Assert.Equal(("complete", "windows-storage"), (convenience.StorageMemberCollection.State, convenience.StorageMemberCollection.Provider));

        Assert.Equal((2, 32d, 5200d), (MemoryModuleInfo.Get().ModuleCount, MemoryModuleInfo.Get().TotalGB, MemoryModuleInfo.Get().SpeedMHz));
    }

    [Fact]
    public void WindowsStorageProviderChecksPass()
    {
        var (exit, output) = TestEnvironment.Capture(WindowsStorageProviderChecks.Run);
        Assert.Equal(0, exit);
        // A passing run must print no text containing FAIL anywhere, not only at the start of a
        // line.
        Assert.DoesNotContain("FAIL", output);
    }
}
