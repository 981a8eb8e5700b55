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

        public double MasterDimmer { get => masterDimmer; set { masterDimmer = value; SendToServer = true; } }
        public double MasterVolume { get => masterVolume; set { masterVolume = value; SendToServer = true; } }
        public bool MasterMute { get => masterMute; set { masterMute = value; SendToServer = true; } }
        public double FixtureControlRed { get => fixtureControlRed; set { fixtureControlRed = value; SendToServer = true; } }
        public double FixtureControlGreen { get => fixtureControlGreen; set { fixtureControlGreen = value; SendToServer = true; } }
        public double FixtureControlBlue { get => fixtureControlBlue; set { fixtureControlBlue = value; SendToServer = true; } }
        public Dictionary<int, double> ZoneDimmers { get; set; } = new();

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
        }
    }
}
