/*
 * Accepts client connections on a named pipe and hands each one to the base Listener as a
 * ClientNotifier. ImplStart creates a server pipe instance with access rules for everyone and
 * starts an asynchronous wait. When a client connects, EndAccept wraps the pipe in a LogPipe and
 * calls ImplStart again, so a fresh instance waits for the next client. ImplStop closes the
 * waiting instance; the pending wait then fails with ObjectDisposedException, which is how
 * EndAccept learns to mark the listener stopped.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

using SmartInspect.SDK;

namespace Gurock.SmartInspect.Router
{
    public class PipeListener : Listener
    {
        #region Constants

        /// <summary>
        /// Used as both the input and output buffer size of each pipe instance.
        /// </summary>
        private const int BUFFER_SIZE = 8192;

        #endregion

        #region Fields

        private NamedPipeServerStream m_Stream;
        private string m_PipeName;
        private int m_MaxInstances;
        /// <summary>
        /// Read once for the class and sent through every LogPipe.
        /// </summary>
        private static string m_Banner = Application.Banner;

        #endregion
        
        #region Constructors
        
        public PipeListener(string pipeName, int maxInstances)
        {
            m_PipeName = pipeName;
            m_MaxInstances = maxInstances;
        }

        #endregion

        #region Methods

        protected override void ImplStart()
        {
            Logging.Listener.EnterMethod(this, "ImplStart");

            // WorldSid grants these read, write and create-instance rights to every account, so
            // clients running as other users can connect.
            var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var rights = PipeAccessRights.ReadData
                       | PipeAccessRights.WriteData
                       | PipeAccessRights.ReadAttributes
                       | PipeAccessRights.WriteAttributes
                       | PipeAccessRights.ReadExtendedAttributes
                       | PipeAccessRights.WriteExtendedAttributes
                       | PipeAccessRights.CreateNewInstance
                       | PipeAccessRights.ReadPermissions;
            var rule = new PipeAccessRule(sid, rights, AccessControlType.Allow);
            PipeSecurity security = new PipeSecurity();
            security.AddAccessRule(rule);

            m_Stream = new NamedPipeServerStream(
                m_PipeName,
                PipeDirection.InOut,
                m_MaxInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                BUFFER_SIZE,
                BUFFER_SIZE,
                security,
                System.IO.HandleInheritability.None,
                PipeAccessRights.ChangePermissions);
            BeginAccept();

            Logging.Listener.LeaveMethod(this, "ImplStart");
        }

        protected override void ImplStop()
        {
            Logging.Listener.EnterMethod(this, "ImplStop");

            // With no stream, for example after a failed restart in EndAccept, nothing is pending
            // that could report the stop, so it is marked stopped here. Otherwise, closing the
            // stream makes the pending EndAccept do it.
            if (m_Stream != null)
            {
                try
                {
                    m_Stream.Close();
                }
                finally
                {
                    m_Stream = null;
                }
            }
            else
            {
                SetStopped();
            }

            Logging.Listener.LeaveMethod(this, "ImplStop");
        }

        #endregion

        #region Async Accept

        private void BeginAccept()
        {
            Logging.Listener.EnterMethod(this, "BeginAccept");

            m_Stream.BeginWaitForConnection(
                new AsyncCallback(EndAccept),
                m_Stream);

            Logging.Listener.LeaveMethod(this, "BeginAccept");
        }

        private void EndAccept(IAsyncResult result)
        {
            Logging.Listener.EnterMethod(this, "EndAccept");

            // The stream comes from the async state rather than m_Stream, because m_Stream may
            // already point to a newer instance or be null.
            NamedPipeServerStream stream = result.AsyncState as NamedPipeServerStream;
            if (stream != null)
            {
                bool stopped = false;
                try
                {
                    stream.EndWaitForConnection(result);
                    // The connected stream now belongs to the LogPipe. m_Stream is replaced by the
                    // ImplStart call below, so the listener keeps no reference to it.
                    Accept(new ClientNotifier(new LogPipe(stream, m_Banner), new PipeClient(m_PipeName)));
                }
                catch (ObjectDisposedException)
                {
                    // The wait was ended by ImplStop closing the stream, so no new instance is
                    // started.
                    SetStopped();
                    stopped = true;
                }
                catch (Exception error)
                {
                    DoError(error);
                }

                if (!stopped)
                {
                    Exception error = null;

                    Lock();
                    try
                    {
                        try
                        {
                            // The listener restarts even after an accept error, so one failed
                            // client does not stop it from listening.
                            ImplStart();
                        }
                        catch (Exception startError)
                        {
                            // Clearing the stream makes a later ImplStop call SetStopped directly,
                            // since no wait is pending.
                            m_Stream = null;
                            error = startError;
                        }
                    }
                    finally
                    {
                        Unlock();
                    }

                    if (error != null)
                    {
                        // The start error is reported only after Unlock, so error handlers do not
                        // run while the listener lock is held.
                        DoError(error);
                    }
                }
            }

            Logging.Listener.LeaveMethod(this, "EndAccept");
        }

        #endregion
    }
}
