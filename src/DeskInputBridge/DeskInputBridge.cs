using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

internal static class Bridge
{
    private static bool RequestServiceSession(string pipeId)
    {
        var lastError = "no-reply";
        for (int attempt = 0; attempt < 3; attempt++) try {
            using (var control = new NamedPipeClientStream(
                ".", "TelvomexDeskInputServiceControl",
                PipeDirection.InOut, PipeOptions.None))
            {
                control.Connect(2500); byte[] request = Encoding.ASCII.GetBytes(pipeId + "\n");
                control.Write(request, 0, request.Length); control.Flush();
                var response = new StringBuilder(); int b;
                while ((b = control.ReadByte()) >= 0 && b != '\n' && response.Length < 64) if (b != '\r') response.Append((char)b);
                string result = response.ToString();
                if (result == "OK") return true;
                if (result.Length > 0) { lastError = result; break; }
            }
        } catch (TimeoutException exception) { lastError = "timeout:" + exception.Message; Thread.Sleep(200); }
          catch (IOException exception) { lastError = "io:" + exception.Message; Thread.Sleep(200); }
        Console.Error.WriteLine("ServiceHandshakeError=" + lastError); return false;
    }

    private static int Main(string[] args)
    {
        bool serviceMode = args.Length == 2 && args[0] == "--service";
        string pipeId = serviceMode ? args[1] : args.Length == 1 ? args[0] : "";
        Guid parsedPipeId;
        if (!Guid.TryParseExact(pipeId, "N", out parsedPipeId))
        {
            Console.Error.WriteLine("Invalid TelvomexDesk input pipe ID.");
            return 1;
        }
        try {
            if (serviceMode && !RequestServiceSession(parsedPipeId.ToString("N"))) {
                Console.Error.WriteLine("TelvomexDeskInputService rejected or failed to start session.");
                return 1;
            }
            using (var pipe = new NamedPipeClientStream(
                ".", "faberdesk-input-" + parsedPipeId.ToString("N"),
                PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                pipe.Connect(serviceMode ? 10000 : 150000);
                ThreadStart writeToStandardOutput = delegate {
                    try {
                        Stream stdout = Console.OpenStandardOutput();
                        {
                            byte[] buffer = new byte[4096]; int n;
                            while ((n = pipe.Read(buffer, 0, buffer.Length)) > 0) {
                                stdout.Write(buffer, 0, n); stdout.Flush();
                            }
                        }
                    } catch (IOException) {
                    } catch (ObjectDisposedException) {
                    } finally {
                        Environment.Exit(0);
                    }
                };
                new Thread(writeToStandardOutput) { IsBackground = true }.Start();
                Stream stdin = Console.OpenStandardInput();
                {
                    byte[] buffer = new byte[4096]; int n;
                    while ((n = stdin.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        pipe.Write(buffer, 0, n);
                        pipe.Flush();
                    }
                }
            }
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.GetType().Name + ": " + exception.Message);
            return 1;
        }
    }
}
