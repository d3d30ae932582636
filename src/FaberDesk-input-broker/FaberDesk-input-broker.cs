using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

static class Program {
  const uint PipeAccessDuplex = 0x00000003, FirstPipeInstance = 0x00080000, FileFlagOverlapped = 0x40000000;
  const uint PipeRejectRemoteClients = 0x00000008;
  const int ErrorPipeConnected = 535, ErrorIoPending = 997;
  const FileSystemRights GenericAll = (FileSystemRights)0x10000000, GenericWrite = (FileSystemRights)0x40000000;
  const FileSystemRights UnsafeFileRights = GenericAll | GenericWrite | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
  const int MaxInputLineBytes = 4096;
  const int MaxSessionSeconds = 28800;
  [StructLayout(LayoutKind.Sequential)] struct SecurityAttributes { public int length; public IntPtr securityDescriptor; [MarshalAs(UnmanagedType.Bool)] public bool inheritHandle; }
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outBufferSize, uint inBufferSize, uint defaultTimeout, ref SecurityAttributes securityAttributes);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool ConnectNamedPipe(SafeFileHandle handle, IntPtr overlapped);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeClientProcessId(SafeFileHandle handle, out uint processId);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeClientSessionId(SafeFileHandle handle, out uint sessionId);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool CancelIoEx(SafeFileHandle handle, IntPtr overlapped);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetOverlappedResult(SafeFileHandle handle, IntPtr overlapped, out uint transferred, bool wait);

  static int Main(string[] args) {
    try {
      if (args.Length != 4 && !(args.Length == 1 && args[0] == "--verify-install")) throw new ArgumentException("Expected pipe GUID, bridge PID, FaberDesk PID, and client SID.");
      string installDirectory = AppDomain.CurrentDomain.BaseDirectory, script = Path.Combine(installDirectory, "input-host.ps1");
      if (!File.Exists(script)) throw new FileNotFoundException("Input script is missing.", script);
      string programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).TrimEnd(Path.DirectorySeparatorChar);
      string root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
      if (!root.StartsWith(programFiles + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Broker must be installed below Program Files.");
      if ((File.GetAttributes(programFiles) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("Program Files path is a reparse point.");
      EnsureProtectedDirectory(programFiles);
      // Walk every component of the install path.
      string walkedPath = programFiles;
      foreach (string component in root.Substring(programFiles.Length).TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar)) {
        walkedPath = Path.Combine(walkedPath, component);
        if ((File.GetAttributes(walkedPath) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("Broker path contains a reparse point.");
        EnsureProtectedDirectory(walkedPath);
      }
      EnsureProtectedFile(script);
      EnsureProtectedFile(Assembly.GetExecutingAssembly().Location);
      if (args.Length == 1) return 0;
      Guid pipeId;
      uint clientPid, appPid;
      if (!Guid.TryParseExact(args[0], "N", out pipeId) || !uint.TryParse(args[1], out clientPid) || clientPid == 0 || !uint.TryParse(args[2], out appPid) || appPid == 0) throw new ArgumentException("Invalid pipe GUID or process PID.");
      SecurityIdentifier clientSid = new SecurityIdentifier(args[3]);
      return Serve(@"\\.\pipe\faberdesk-input-" + pipeId.ToString("N"), clientPid, appPid, clientSid, script);
    } catch (Exception error) { Console.Error.WriteLine(error.GetType().Name + ": " + error.Message); return 1; }
  }
  static void EnsureProtectedDirectory(string path) {
    DirectorySecurity security = Directory.GetAccessControl(path);
    SecurityIdentifier owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
    if (!IsTrustedWriter(owner)) throw new UnauthorizedAccessException("Broker directory has an untrusted owner.");
    foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
      if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & UnsafeFileRights) == 0) continue;
      SecurityIdentifier identity = rule.IdentityReference as SecurityIdentifier;
      if (!IsTrustedWriter(identity) && !identity.IsWellKnown(WellKnownSidType.CreatorOwnerSid)) throw new UnauthorizedAccessException("Broker directory is writable by a non-administrator.");
    }
  }
  static void EnsureProtectedFile(string path) {
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("Broker payload is a reparse point.");
    FileSecurity security = File.GetAccessControl(path);
    SecurityIdentifier owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
    if (!IsTrustedWriter(owner)) throw new UnauthorizedAccessException("Broker payload has an untrusted owner.");
    foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
      if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & UnsafeFileRights) == 0) continue;
      SecurityIdentifier identity = rule.IdentityReference as SecurityIdentifier;
      if (!IsTrustedWriter(identity) && !identity.IsWellKnown(WellKnownSidType.CreatorOwnerSid)) throw new UnauthorizedAccessException("Broker script is writable by a non-administrator.");
    }
  }
  static bool IsTrustedWriter(SecurityIdentifier sid) {
    return sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"; // TrustedInstaller
  }
  static int Serve(string name, uint clientPid, uint appPid, SecurityIdentifier clientSid, string script) {
    string text = "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;" + clientSid.Value + ")";
    RawSecurityDescriptor descriptor = new RawSecurityDescriptor(text);
    byte[] bytes = new byte[descriptor.BinaryLength];
    descriptor.GetBinaryForm(bytes, 0);
    IntPtr unmanaged = Marshal.AllocHGlobal(bytes.Length);
    try {
      Marshal.Copy(bytes, 0, unmanaged, bytes.Length);
      SecurityAttributes attributes = new SecurityAttributes { length = Marshal.SizeOf(typeof(SecurityAttributes)), securityDescriptor = unmanaged, inheritHandle = false };
      using (SafeFileHandle handle = CreateNamedPipe(name, PipeAccessDuplex | FileFlagOverlapped | FirstPipeInstance, PipeRejectRemoteClients, 1, 65536, 65536, 5000, ref attributes)) {
        if (handle.IsInvalid) throw new IOException("Cannot create protected pipe: " + Marshal.GetLastWin32Error());
        using (ManualResetEvent waiting = new ManualResetEvent(false)) {
          IntPtr overlapped = Marshal.AllocHGlobal(32);
          try {
            for (int i = 0; i < 32; i++) Marshal.WriteByte(overlapped, i, 0);
            Marshal.WriteIntPtr(overlapped, 24, waiting.SafeWaitHandle.DangerousGetHandle());
            bool connected = ConnectNamedPipe(handle, overlapped);
            int code = connected ? 0 : Marshal.GetLastWin32Error();
            if (!connected && code != ErrorPipeConnected) {
              if (code != ErrorIoPending) throw new IOException("Local pipe connection failed: " + code);
              if (!waiting.WaitOne(30000)) {
                uint transferred;
                CancelIoEx(handle, overlapped); GetOverlappedResult(handle, overlapped, out transferred, true);
                throw new TimeoutException("No local client connected in 30 seconds.");
              }
            }
          } finally { Marshal.FreeHGlobal(overlapped); }
        }
        uint observedPid, observedSession;
        if (!GetNamedPipeClientProcessId(handle, out observedPid) || observedPid != clientPid || !GetNamedPipeClientSessionId(handle, out observedSession)) throw new UnauthorizedAccessException("Unexpected pipe client process.");
        using (Process client = Process.GetProcessById((int)clientPid)) {
          if ((int)observedSession != client.SessionId || (int)observedSession != Process.GetCurrentProcess().SessionId) throw new UnauthorizedAccessException("Pipe client is in another Windows session.");
        }
        using (Process app = Process.GetProcessById((int)appPid)) if ((int)observedSession != app.SessionId) throw new UnauthorizedAccessException("FaberDesk is in another Windows session.");
        // Unbuffered: the host's output is written to the pipe while the next command is being read from it.
        using (FileStream pipe = new FileStream(handle, FileAccess.ReadWrite, 1, true)) RunInputHost(pipe, script, appPid);
      }
    } finally { Marshal.FreeHGlobal(unmanaged); }
    return 0;
  }
  static void RunInputHost(Stream pipe, string script, uint appPid) {
    string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
    ProcessStartInfo startInfo = new ProcessStartInfo(powershell) {
      Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -RestrictedInputPolicy -ClientPid " + appPid,
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
      WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false)
    };
    string system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
    string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    startInfo.EnvironmentVariables["TEMP"] = AppDomain.CurrentDomain.BaseDirectory;
    startInfo.EnvironmentVariables["TMP"] = AppDomain.CurrentDomain.BaseDirectory;
    startInfo.EnvironmentVariables["PATH"] = system32 + ";" + windows + ";" + Path.GetDirectoryName(powershell);
    startInfo.EnvironmentVariables["PSModulePath"] = Path.Combine(Path.GetDirectoryName(powershell), "Modules");
    startInfo.EnvironmentVariables["COMSPEC"] = Path.Combine(system32, "cmd.exe");
    using (Process app = Process.GetProcessById((int)appPid))
    using (Process child = Process.Start(startInfo)) {
      if (child == null) throw new IOException("Input Host did not start.");
      int sessionFinished = 0;
      Thread appWatcher = new Thread(() => {
        try {
          app.WaitForExit();
          if (Interlocked.CompareExchange(ref sessionFinished, 0, 0) == 0) {
            try { pipe.Dispose(); } catch {}
            Thread.Sleep(6000);
            if (Interlocked.CompareExchange(ref sessionFinished, 0, 0) == 0) Environment.Exit(1);
          }
        } catch (InvalidOperationException) {}
      }); appWatcher.IsBackground = true; appWatcher.Start();
      Thread childWatcher = new Thread(() => {
        try {
          child.WaitForExit();
          if (Interlocked.CompareExchange(ref sessionFinished, 0, 0) == 0) {
            try { pipe.Dispose(); } catch {}
            Thread.Sleep(6000);
            if (Interlocked.CompareExchange(ref sessionFinished, 0, 0) == 0) Environment.Exit(1);
          }
        } catch (InvalidOperationException) {}
      }); childWatcher.IsBackground = true; childWatcher.Start();
      Thread timeoutWatcher = new Thread(() => {
        Thread.Sleep(MaxSessionSeconds * 1000);
        if (Interlocked.CompareExchange(ref sessionFinished, 0, 0) == 0) {
          try { pipe.Dispose(); } catch {}
          Thread.Sleep(6000);
          if (Interlocked.CompareExchange(ref sessionFinished, 0, 0) == 0) Environment.Exit(1);
        }
      });
      timeoutWatcher.IsBackground = true; timeoutWatcher.Start();
      Thread copyStdout = new Thread(() => {
        try {
          byte[] buffer = new byte[MaxInputLineBytes];
          int count;
          while ((count = child.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0) { pipe.Write(buffer, 0, count); pipe.Flush(); }
        } catch (IOException) {
        } catch (ObjectDisposedException) {}
      });
      copyStdout.IsBackground = true; copyStdout.Start();
      Thread copyStderr = new Thread(() => { try { child.StandardError.ReadToEnd(); } catch {} }); copyStderr.IsBackground = true; copyStderr.Start();
      try {
        DateTime deadline = DateTime.UtcNow.AddSeconds(MaxSessionSeconds);
        byte[] accumulated = new byte[MaxInputLineBytes], received = new byte[1];
        int count = 0;
        while (DateTime.UtcNow < deadline) {
          int byteValue = pipe.Read(received, 0, 1) == 1 ? received[0] : -1;
          if (byteValue < 0) break;
          if (byteValue == '\n') {
            string line = new UTF8Encoding(false, true).GetString(accumulated, 0, count).TrimEnd('\r');
            count = 0;
            if (line.Length == 0) continue;
            child.StandardInput.WriteLine(line); child.StandardInput.Flush();
          } else {
            if (count == accumulated.Length) throw new InvalidDataException("Input command exceeds 4096 bytes.");
            accumulated[count++] = (byte)byteValue;
          }
        }
      } finally {
        Interlocked.Exchange(ref sessionFinished, 1);
        try { child.StandardInput.Close(); } catch {}
        if (!child.WaitForExit(2000)) { try { child.Kill(); } catch {} }
        copyStdout.Join(2000);
      }
    }
  }
}
