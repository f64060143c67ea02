using UnityEngine;

namespace BetterBeginnings
{
    /// <summary>
    /// Publishes the local player's virtual health in its ZDO so other clients can read it.
    /// </summary>
    internal static class VirtualHealthNetwork
    {
        private const string NetworkVirtualHealthKey = "MyFirstMod_VirtualHealth";
        private const float NetworkSyncInterval = 0.25f;
        private static float _networkSyncTimer;
        private static Player _publishedPlayer;
        private static float _publishedValue;
        private static bool _hasPublished;

        /// <summary>
        /// Checks four times a second in unscaled time, so pausing does not stop it. Only the
        /// owning client writes, and only a changed value: a pool going 15 -> 15 -> 12 is written
        /// twice.
        /// </summary>
        internal static void Update()
        {
            _networkSyncTimer += Time.unscaledDeltaTime;
            if (_networkSyncTimer < NetworkSyncInterval)
            {
                return;
            }

            _networkSyncTimer = 0f;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // A respawned player is a new instance with a new ZDO, so its first value is written
            // even if it equals the last one written for the old player.
            if (player != _publishedPlayer)
            {
                _publishedPlayer = player;
                _hasPublished = false;
            }

            ZNetView netView = player.GetComponent<ZNetView>();
            ZDO zdo = netView?.GetZDO();
            if (zdo == null || !netView.IsOwner())
            {
                return;
            }

            float value = VirtualHealthTracker.GetVirtualHealth();
            if (_hasPublished && value == _publishedValue)
            {
                return;
            }

            zdo.Set(NetworkVirtualHealthKey, value);
            _publishedValue = value;
            _hasPublished = true;
        }
    }
}
