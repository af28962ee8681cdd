/*
 * Sets out the members that every protocol's manager offers, so a caller can connect, disconnect,
 * follow state and messages and read the public IP without knowing the protocol.
 */
using System;
using Calrivel.Models;

namespace Calrivel.VPN
{
    /// <summary>
    /// What VPNConnectionWrapper drives, whatever the protocol.
    /// </summary>
    interface ConnectionManager : IDisposable
    {
        event Action<ConnectionStates> StateChanged;
        event Action<string> SendMessage;

        void Connect(Server server, string username, string password);
        void Disconnect();
        ConnectionStates ConnectionState { get; set; }
        DateTime ConnectionStart { get; }
        bool DisableRetry { get; }
        string GetPublicIp();
    }
}
