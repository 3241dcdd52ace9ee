/*
 * Sound-alert step registered as soundAlertInfo, defaulting the alert type to "info".
 */
namespace Dalsavik.Connector.Automation
{
    public sealed class SoundAlertInfoExecutor : SoundAlertExecutorBase
    {
        public override string CapabilityId => "soundAlertInfo";
        protected override string DefaultAlertType => "info";
    }
}
