/*
 * Desktop and system browser controls for a host without a screen. Each operation either throws
 * with the shared message or returns a result that reports the capability as unavailable.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Host.Core.Agent;
internal static class HeadlessScreenTools
{
    internal const string Message="This needs a screen; this Harness runs headless.";
    internal sealed class DesktopControl:IDesktopControl
    {
        /// <summary>
        /// The method is not async, so the NotSupportedException is thrown at the call, not inside
        /// a returned task.
        /// </summary>
        public Task<DesktopApplication> FindAsync(string application,CancellationToken cancellationToken=default)=>throw new NotSupportedException(Message);
        /// <summary>
        /// The call does not throw. It returns a Sent observation that echoes the action's window
        /// id, has empty collections and carries the "capability-unavailable" code with the
        /// message.
        /// </summary>
        public Task<DesktopObservation> ActAsync(DesktopAction action,CancellationToken cancellationToken=default)
            =>Task.FromResult(new DesktopObservation(null,action.WindowId,DesktopInputState.Sent,[],null,null,Array.Empty<DesktopCaptureObservation>(),Array.Empty<DesktopWindow>(),null,"capability-unavailable",Message));
    }
    internal sealed class SystemBrowserControl:ISystemBrowserControl
    {
        /// <summary>
        /// The browser is reported as not ready, with the message as the reason.
        /// </summary>
        public Task<SystemBrowserReadiness> GetReadinessAsync(CancellationToken cancellationToken=default)=>Task.FromResult(new SystemBrowserReadiness(false,null,Message,false,null,null));
        /// <summary>
        /// This throws at the call, like ActAsync below.
        /// </summary>
        public Task RequestCaptureAsync(CancellationToken cancellationToken=default)=>throw new InvalidOperationException(Message);
        public Task<SystemBrowserObservation> ActAsync(SystemBrowserAction action,CancellationToken cancellationToken=default)=>throw new InvalidOperationException(Message);
    }
}
