/*
 * Runs a background thread that serves a named pipe owned by the current user and delivers each
 * message it receives to the callback given to the constructor. A message is one line of UTF-8
 * text under 2048 bytes. Send is the client side: it connects to the same pipe name and writes one
 * newline-terminated message. Dispose sets the stop flag and disposes the current pipe so that a
 * blocked wait ends.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Weltaro.Connect
{
    public sealed class LocalInstance : IDisposable
    {
        volatile bool stopping;
        NamedPipeServerStream pipe;
        readonly Thread thread;

        /// <summary>
        /// The name includes the current user's SID, so processes running under different Windows
        /// accounts use different pipes.
        /// </summary>
        public static string Name { get { return "WELTARO.Connect." + WindowsIdentity.GetCurrent().User.Value; } }

        public LocalInstance(Action<string> receive)
        {
            thread = new Thread(() =>
            {
                while (!stopping)
                {
                    try
                    {
                        var security = new PipeSecurity();
                        // Protecting the access list and dropping inherited rules leaves only the
                        // rule added next, which gives full control to the current user.
                        security.SetAccessRuleProtection(true, false);
                        security.AddAccessRule(new PipeAccessRule(
                            WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
                            AccessControlType.Allow));
                        // At most one server instance exists at a time, and the loop creates a new
                        // one after each connection closes.
                        using (var server = new NamedPipeServerStream(Name,
                            PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                            PipeOptions.None, 4096, 4096, security))
                        {
                            // The pipe is stored so that Dispose can close it and break the
                            // blocking WaitForConnection. The stop check after the store covers a
                            // Dispose that ran before the store.
                            pipe = server;
                            if (stopping) break;
                            server.WaitForConnection();
                            var bytes = new System.IO.MemoryStream();
                            int value;
                            // Reads one byte at a time until a newline, end of stream or 2048
                            // bytes. For example, "abc\n" yields 3 bytes, and the newline is
                            // dropped.
                            while (bytes.Length < 2048 && (value = server.ReadByte()) >= 0 && value != 10)
                                bytes.WriteByte((byte)value);
                            // A message that reaches 2048 bytes is discarded instead of being
                            // delivered cut short.
                            if (bytes.Length < 2048 && !stopping)
                                receive(Encoding.UTF8.GetString(bytes.ToArray()));
                        }
                    }
                    catch (System.IO.IOException) { if (!stopping) Thread.Sleep(100); }
                    catch (ObjectDisposedException) { if (!stopping) Thread.Sleep(100); }
                }
            });
            thread.IsBackground = true;
            thread.Name = "WELTARO instance";
            thread.Start();
        }

        public static bool Send(string value)
        {
            // Null input or input longer than 2048 characters returns false without connecting.
            if (value == null || value.Length > 2048) return false;
            try
            {
                using (var client = new NamedPipeClientStream(".", Name, PipeDirection.InOut))
                {
                    // Waits up to 1000 ms for a listening server. If none answers, the resulting
                    // TimeoutException makes the method return false.
                    client.Connect(1000);
                    // The trailing newline ends the server's read loop for this message.
                    var bytes = Encoding.UTF8.GetBytes(value + "\n");
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                    return true;
                }
            }
            catch (System.IO.IOException) { return false; }
            catch (TimeoutException) { return false; }
        }

        public void Dispose()
        {
            stopping = true;
            if (pipe != null) pipe.Dispose();
            // Waits at most 300 ms for the thread to exit. The thread is a background thread, so
            // it does not keep the process alive.
            thread.Join(300);
        }
    }
}
