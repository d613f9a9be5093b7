/*
 * Runs self-checks on the AMD initialization fallback, PCI adapter matching, physical identity
 * creation and telemetry merging, and passes each description with its pass/fail result to the
 * check callback. The initialization checks turn local lambdas into native function pointers. They
 * give InitializeCompatible a resolver that maps export names to those pointers, while counters
 * record which entry point ran. The identity checks build two PCI functions that share one
 * hardware ID and differ in instance suffix and location. They then feed one sample through
 * PhysicalAdapterId and two hand-built snapshots through TelemetryMerger. Later checks mutate the
 * same sample and snapshots, so their order matters.
 */
using System.Runtime.InteropServices;
using QuateRen.Core;
using QuateRen.SensorHost;

namespace QuateRen.SensorHost;

internal static class AmdCompatibilityChecks
{
    internal static void Run(Action<string,bool> check)
    {
        int modernCalls=0,legacyCalls=0;var names=new List<string>();
        // Both fakes accept only version 51 and return 5 otherwise, which lets later checks tell a
        // driver error apart from a missing export.
        AmdWorker.Initialize2 modern=(ulong v,out nint system,out nint mapping)=>{modernCalls++;system=new IntPtr(1);mapping=new IntPtr(2);return v==51ul?0:5;};
        AmdWorker.Initialize1 legacy=(ulong v,out nint system)=>{legacyCalls++;system=new IntPtr(3);return v==51ul?0:5;};
        var modernAddress=Marshal.GetFunctionPointerForDelegate(modern);
        var legacyAddress=Marshal.GetFunctionPointerForDelegate(legacy);
        int result=AmdWorker.InitializeCompatible(name=>{names.Add(name);return name=="ADLXInitialize2"?modernAddress:legacyAddress;},51ul,out var modernSystem,out var modernMapping);
        check("modern AMD initialization retains its original ABI and mapping",result==0&&modernSystem==new IntPtr(1)&&modernMapping==new IntPtr(2)&&modernCalls==1&&legacyCalls==0);
        names.Clear();
        // Returning zero for ADLXInitialize2 simulates a missing export. The check expects the
        // legacy call, a zero mapping, and both names tried with the modern one first.
        result=AmdWorker.InitializeCompatible(name=>{names.Add(name);return name=="ADLXInitialize"?legacyAddress:IntPtr.Zero;},51ul,out var legacySystem,out var legacyMapping);
        check("missing Initialize2 uses actual legacy two-argument ABI instead of disabling AMD",
            result==0&&legacySystem==new IntPtr(3)&&legacyMapping==IntPtr.Zero&&legacyCalls==1&&names.SequenceEqual(new[]{"ADLXInitialize2","ADLXInitialize"}));
        // Version 52 makes the modern fake return 5. legacyCalls must still be 1 from the previous
        // case, which shows the error was not retried under the legacy ABI.
        result=AmdWorker.InitializeCompatible(name=>{names.Add(name);return name=="ADLXInitialize2"?modernAddress:legacyAddress;},52ul,out _,out _);
        check("a modern driver error is not retried under another ABI",result==5&&modernCalls==2&&legacyCalls==1);
        bool notFound=false;
        // When neither export resolves, the call is expected to throw EntryPointNotFoundException
        // rather than return a code.
        try{AmdWorker.InitializeCompatible(_=>IntPtr.Zero,51ul,out _,out _);}
        catch(EntryPointNotFoundException){notFound=true;}
        check("both missing AMD exports remain explicitly unavailable",notFound);
        // This keeps both delegates reachable until every call through their native pointers has
        // finished. Otherwise the GC could collect them and leave the function pointers dangling.
        GC.KeepAlive(modern);GC.KeepAlive(legacy);
        // The devices share a hardware ID and differ in instance suffix and the numbers that
        // follow. second carries 7 where first carries 1, which the bus/device corroboration check
        // below relies on.
        var first=new WindowsPciDevice(@"PCI\VEN_1002&DEV_1234&SUBSYS_00000000&REV_01\4&AAA&0&0",1,0,0);
        var second=new WindowsPciDevice(@"PCI\VEN_1002&DEV_1234&SUBSYS_00000000&REV_01\4&BBB&0&0",7,0,1);
        check("legacy AMD exact PnP instance selects the real PCI function",WindowsPciIdentity.Match(new[]{first,second},second.PnpId,null,null)==second);
        check("identical GPU product IDs cannot guess an adapter",
            WindowsPciIdentity.Match(new[]{first,second},@"PCI\VEN_1002&DEV_1234&SUBSYS_00000000&REV_01",null,null)==null);
        check("baseline bus/device corroboration separates identical GPUs",
            WindowsPciIdentity.Match(new[]{first,second},@"PCI\VEN_1002&DEV_1234&SUBSYS_00000000&REV_01",7,0)==second);
        check("single-device legacy ADL spelling remains usable",
            WindowsPciIdentity.Match(new[]{first},@"PCI\VEN_1002&DEV_1234&SUBSYS_00000000&REV_01".Replace("PCI\\","PCI_"),null,null)==first);
        check("non-AMD and absent PnP never gain an AMD identity",
            WindowsPciIdentity.Match(new[]{first},@"PCI\VEN_10DE&DEV_1234",null,null)==null
            && WindowsPciIdentity.Match(new[]{first},null,null,null)==null);
        // PCI allows function numbers 0 to 7, so a Function of 8 must not produce a match.
        check("invalid PCI properties are not converted into a physical identity",
            WindowsPciIdentity.Match(new[]{first with{Function=8}},first.PnpId,null,null)==null);
        var sample=new AmdGpuSample{PnpId=first.PnpId,PciBus=first.Bus,PciDevice=first.Device,PciFunction=first.Function,PciIdentityFromWindows=true};
        check("verified Windows PCI identity supports legacy AMD without fabricated ADL index",
            PhysicalAdapterId.TryCreate(sample,out var withoutIndex)
            && withoutIndex.AdlAdapterIndex==null);
        // The same sample, with only the Windows flag cleared, must fail. Without an ADL index,
        // the Windows-verified flag is what allows an identity.
        sample.PciIdentityFromWindows=false;
        check("missing ADL index alone cannot invent physical identity",
            !PhysicalAdapterId.TryCreate(sample,out _));
        sample.PciIdentityFromWindows=true;
        PhysicalAdapterId.TryCreate(sample,out var identity);
        // Both snapshots carry the same physical identity but different hardware identifiers and
        // values (35 and 45). The merge must yield one reading holding 45 and the stable ID.
        var adlxSnapshot=new TelemetryProviderSnapshot
        {
            GeneratedAtUtc=DateTime.UtcNow,
            Readings=[new ProviderReading(new(){HardwareType="GpuAmd",HardwareName="AMD",HardwareIdentifier="/gpu-amd/9",SensorType="Temperature",SensorName="GPU Core",Value=35},identity)]
        };
        var legacySnapshot=new TelemetryProviderSnapshot
        {
            GeneratedAtUtc=adlxSnapshot.GeneratedAtUtc,
            Readings=[new ProviderReading(new(){HardwareType="GpuAmd",HardwareName="AMD",HardwareIdentifier=identity.StableId,
                SensorType="Temperature",SensorName="GPU Core",Value=45},identity)]
        };
        var merged=TelemetryMerger.Merge(adlxSnapshot,legacySnapshot,adlxSnapshot.GeneratedAtUtc);
        check("legacy GPU temperatures merge by actual physical identity without duplicate adapters",
            merged.Count==1&&merged[0].Value==45f&&merged[0].HardwareIdentifier==identity.StableId);
        // Switching to the underscore enumerator spelling must still yield the identical StableId.
        sample.PnpId=sample.PnpId.Replace(@"PCI\",@"PCI_");
        check("Windows and AMD enumerator spellings produce the same physical identity",
            PhysicalAdapterId.TryCreate(sample,out var legacyIdentity)&&legacyIdentity.StableId==identity.StableId);
        // Both identities reuse ADL index 4 and the same model name but differ in StableId and
        // bus. The merge must therefore keep two readings instead of folding them together.
        var conflictingIdentity=identity with{AdlAdapterIndex=4};
        var otherSlotIdentity=conflictingIdentity with
        {
            StableId=conflictingIdentity.StableId+"-other-slot",
            PciBus=7
        };
        adlxSnapshot.Readings[0]=adlxSnapshot.Readings[0] with{Adapter=conflictingIdentity};
        legacySnapshot.Readings[0]=legacySnapshot.Readings[0] with{Adapter=otherSlotIdentity};
        check("known physical conflict cannot be overwritten by reused index and same model name",
            TelemetryMerger.Merge(adlxSnapshot,legacySnapshot,adlxSnapshot.GeneratedAtUtc).Count==2);
    }
}
