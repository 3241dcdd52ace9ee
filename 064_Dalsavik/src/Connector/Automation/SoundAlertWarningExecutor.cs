/*
 * Sound-alert step registered as soundAlertWarning, defaulting the alert type to "warning".
 */
namespace Dalsavik.Connector.Automation
{
    public sealed class SoundAlertWarningExecutor : SoundAlertExecutorBase
    {
        public override string CapabilityId => "soundAlertWarning";
        protected override string DefaultAlertType => "warning";
    }
}
