/*
 * Declares COM views of Task Scheduler's registered task, running-task collection and task folder,
 * the logon-type enum passed when registering a task, and a disposable lease interface with one
 * check. A folder gives subfolders and registered tasks through GetFolder, GetTask and
 * RegisterTask, and a registered task gives its running instances through GetInstances. Each
 * interface is dual, so its members must stay in the native vtable order after the IDispatch
 * methods; reordering or dropping one sends calls to the wrong native method.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.XPath;
using Microsoft.Win32;

namespace QuateRen.SensorInstaller;

internal interface IMotherboardAuthorityAbsenceLease : IDisposable
{
    void RequireStillAbsent();
}

[ComImport]
[Guid("9c86f320-dee3-4dd1-b972-a303f26b061e")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IRegisteredTask
{
    string Name { get; }

    string Path { get; }

    int State { get; }

    bool Enabled { get; set; }

    object Run(object parameters);

    object RunEx(object parameters, int flags, int sessionId, [MarshalAs(UnmanagedType.BStr)] string user);

    IRunningTaskCollection GetInstances(int flags);

    DateTime LastRunTime { get; }

    int LastTaskResult { get; }

    int NumberOfMissedRuns { get; }

    DateTime NextRunTime { get; }

    object Definition { get; }

    string Xml { get; }

    string GetSecurityDescriptor(int securityInformation);

    void SetSecurityDescriptor([MarshalAs(UnmanagedType.BStr)] string sddl, int flags);

    void Stop(int flags);
}

[ComImport]
[Guid("6a67614b-6828-4fec-aa54-6d52e8f1f2db")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IRunningTaskCollection
{
    int Count { get; }

    object Item(object index);

    object _NewEnum { get; }
}

[ComImport]
[Guid("8cfac062-a080-4c15-9a88-aa7c2af80dfc")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface ITaskFolder
{
    string Name { get; }

    string Path { get; }

    ITaskFolder GetFolder([MarshalAs(UnmanagedType.BStr)] string path);

    object GetFolders(int flags);

    ITaskFolder CreateFolder([MarshalAs(UnmanagedType.BStr)] string subFolderName, object sddl);

    void DeleteFolder([MarshalAs(UnmanagedType.BStr)] string subFolderName, int flags);

    IRegisteredTask GetTask([MarshalAs(UnmanagedType.BStr)] string path);

    object GetTasks(int flags);

    void DeleteTask([MarshalAs(UnmanagedType.BStr)] string name, int flags);

    /// <summary>
    /// With the default non-preserved signature a failing HRESULT is thrown as an exception and the
    /// registered task is the return value; a null userId, password or sddl goes over as an empty
    /// VARIANT.
    /// </summary>
    IRegisteredTask RegisterTask(
        [MarshalAs(UnmanagedType.BStr)] string path,
        [MarshalAs(UnmanagedType.BStr)] string xmlText,
        int flags,
        object userId,
        object password,
        TaskLogonType logonType,
        object sddl);

    object RegisterTaskDefinition(
        [MarshalAs(UnmanagedType.BStr)] string path,
        nint definition,
        int flags,
        object userId,
        object password,
        TaskLogonType logonType,
        object sddl);

    string GetSecurityDescriptor(int securityInformation);

    void SetSecurityDescriptor([MarshalAs(UnmanagedType.BStr)] string sddl, int flags);
}

/// <summary>TASK_LOGON_TYPE: how Task Scheduler logs a registered task on.</summary>
internal enum TaskLogonType
{
    /// <summary>
    /// These values go to Task Scheduler as they are, so they must keep the TASK_LOGON_TYPE
    /// numbers.
    /// </summary>
    None = 0,
    Password = 1,
    S4U = 2,
    InteractiveToken = 3,
    Group = 4,
    ServiceAccount = 5,
    InteractiveTokenOrPassword = 6,
}
