/*
 * Sound-alert step registered as soundAlertError, defaulting the alert type to "error".
 */
namespace Dalsavik.Connector.Automation
{
    public sealed class SoundAlertErrorExecutor : SoundAlertExecutorBase
    {
        public override string CapabilityId => "soundAlertError";
        protected override string DefaultAlertType => "error";
    }
}
