using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

// Windows service that serves the control pipe of "DeskInputBridge.exe --service" and starts
// FaberDesk-input-broker.exe from its own folder for each bridge that asks, in the bridge's session.
internal sealed class TelvomexDeskInputService : ServiceBase
{
    private const uint MaximumAllowed = 0x02000000, CreateNoWindow = 0x08000000;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int size; public string reserved, desktop, title;
        public int x, y, width, height, columns, rows, fillAttribute, flags;
        public short showWindow, reserved2Size; public IntPtr reserved2, standardInput, standardOutput, standardError;
    }

    private struct ProcessInformation { public IntPtr process, thread; public int processId, threadId; }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafeFileHandle handle, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out SafeAccessTokenHandle newToken);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int informationClass, ref int information, int length);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    private TelvomexDeskInputService()
    {
        ServiceName = "TelvomexDeskInputService";
    }

    protected override void OnStart(string[] args)
    {
        new Thread(Listen) { IsBackground = true }.Start();
    }

    private static void Listen()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        while (true)
        {
            using (var control = new NamedPipeServerStream(
                "TelvomexDeskInputServiceControl", PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security))
            {
                try {
                    control.WaitForConnection();
                    string answer;
                    try { answer = StartSession(control); }
                    catch (Exception exception) { answer = exception.GetType().Name; }
                    byte[] reply = Encoding.ASCII.GetBytes(answer + "\n");
                    control.Write(reply, 0, reply.Length); control.Flush(); control.WaitForPipeDrain();
                } catch (IOException) { }
            }
        }
    }

    private static string StartSession(NamedPipeServerStream control)
    {
        var request = new StringBuilder(); int b;
        while ((b = control.ReadByte()) >= 0 && b != '\n' && request.Length < 64) if (b != '\r') request.Append((char)b);
        Guid pipeId;
        if (!Guid.TryParseExact(request.ToString(), "N", out pipeId)) return "Invalid pipe ID.";
        uint bridgePid, appPid = 0;
        using (var handle = new SafeFileHandle(control.SafePipeHandle.DangerousGetHandle(), false))
            if (!GetNamedPipeClientProcessId(handle, out bridgePid)) throw new Win32Exception();
        int sessionId;
        using (Process bridge = Process.GetProcessById((int)bridgePid)) sessionId = bridge.SessionId;
        using (var search = new ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + bridgePid))
            foreach (ManagementBaseObject process in search.Get()) appPid = (uint)process["ParentProcessId"];
        SecurityIdentifier clientSid = null;
        control.RunAsClient(delegate { clientSid = WindowsIdentity.GetCurrent().User; });

        string folder = AppDomain.CurrentDomain.BaseDirectory, broker = Path.Combine(folder, "FaberDesk-input-broker.exe");
        var commandLine = new StringBuilder("\"" + broker + "\" " + pipeId.ToString("N") + " " + bridgePid + " " + appPid + " " + clientSid.Value);
        SafeAccessTokenHandle token;
        using (WindowsIdentity service = WindowsIdentity.GetCurrent())
            if (!DuplicateTokenEx(service.AccessToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token)) throw new Win32Exception();
        using (token)
        {
            if (!SetTokenInformation(token, TokenSessionId, ref sessionId, sizeof(int))) throw new Win32Exception();
            var startupInfo = new StartupInfo { size = Marshal.SizeOf(typeof(StartupInfo)), desktop = @"winsta0\default" };
            ProcessInformation started;
            if (!CreateProcessAsUser(token, broker, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateNoWindow, IntPtr.Zero, folder, ref startupInfo, out started)) throw new Win32Exception();
            CloseHandle(started.thread); CloseHandle(started.process);
        }
        return "OK";
    }

    private static int Main()
    {
        try {
            ServiceBase.Run(new TelvomexDeskInputService());
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.GetType().Name + ": " + exception.Message);
            return 1;
        }
    }
}
