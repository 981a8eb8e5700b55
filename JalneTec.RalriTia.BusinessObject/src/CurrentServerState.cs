using System;
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// Master values shared between a server and its remote clients. A local change marks the
    /// state for sending to the server; values received from elsewhere do not.
    /// </summary>
    public class CurrentServerState
    {
        private double masterDimmer = 1.0;
        private double masterVolume = 1.0;
        private bool masterMute;
        private double fixtureControlRed;
        private double fixtureControlGreen;
        private double fixtureControlBlue;

        public double MasterDimmer { get => masterDimmer; set { masterDimmer = value; SendToServer = true; MasterDimmerChanged?.Invoke(value); StateChanged?.Invoke(); } }
        public double MasterVolume { get => masterVolume; set { masterVolume = value; SendToServer = true; MasterVolumeChanged?.Invoke(value); StateChanged?.Invoke(); } }
        public bool MasterMute { get => masterMute; set { masterMute = value; SendToServer = true; MasterMuteChanged?.Invoke(value); StateChanged?.Invoke(); } }
        public double FixtureControlRed { get => fixtureControlRed; set { fixtureControlRed = value; SendToServer = true; StateChanged?.Invoke(); } }
        public double FixtureControlGreen { get => fixtureControlGreen; set { fixtureControlGreen = value; SendToServer = true; StateChanged?.Invoke(); } }
        public double FixtureControlBlue { get => fixtureControlBlue; set { fixtureControlBlue = value; SendToServer = true; StateChanged?.Invoke(); } }
        public Dictionary<int, double> ZoneDimmers { get; set; } = new();

        /// <summary>
        /// Raised on every local change; the master events also when a state is received
        /// </summary>
        public event Action? StateChanged;
        public event Action<double>? MasterDimmerChanged;
        public event Action<double>? MasterVolumeChanged;
        public event Action<bool>? MasterMuteChanged;

        [Newtonsoft.Json.JsonIgnore]
        public bool SendToServer { get; private set; }

        public void ResetSendFlag() => SendToServer = false;

        /// <summary>
        /// A zone without a stored dimmer is at full.
        /// </summary>
        public double GetZoneDimmer(int zoneId) => ZoneDimmers.TryGetValue(zoneId, out var v) ? v : 1.0;

        public void SetZoneDimmer(int zoneId, double value)
        {
            ZoneDimmers[zoneId] = value;
            SendToServer = true;
            StateChanged?.Invoke();
        }

        public void ReceivedFromServer(CurrentServerState state) => CopyFrom(state);

        /// <summary>
        /// A client's change becomes the server's state; the connection id is not kept.
        /// </summary>
        public void ReceivedFromClient(CurrentServerState state, string connectionId) => CopyFrom(state);

        private void CopyFrom(CurrentServerState state)
        {
            masterDimmer = state.MasterDimmer;
            masterVolume = state.MasterVolume;
            masterMute = state.MasterMute;
            fixtureControlRed = state.FixtureControlRed;
            fixtureControlGreen = state.FixtureControlGreen;
            fixtureControlBlue = state.FixtureControlBlue;
            ZoneDimmers = new Dictionary<int, double>(state.ZoneDimmers);
            MasterDimmerChanged?.Invoke(masterDimmer);
            MasterVolumeChanged?.Invoke(masterVolume);
            MasterMuteChanged?.Invoke(masterMute);
        }
    }
}
