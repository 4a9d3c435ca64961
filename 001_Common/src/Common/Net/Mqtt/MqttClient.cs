/*
 * Wraps an MQTTnet client together with the settings used to build its connection options.
 * Initialize fills in Builder from Host, Port and credentials only when no Builder was supplied.
 * It builds Options only when none exists. It then replaces any previous client with a fresh one.
 * Initialize does not connect, and Options is not handed to the client here.
 */
using MQTTnet;
using System.Net.Sockets;

namespace Common.Net.Mqtt
{
    public class MqttClient : IDisposable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IMqttClient Client { get; set; } = null;

        public string Host { get; set; } = null;
        /// <summary>
        /// Reads the wrapped client's state. A missing client, or one already disposed, counts as
        /// not connected instead of throwing.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    return Client?.IsConnected ?? false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }
        public int? Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public MqttClientOptionsBuilder Builder { get; set; }
        public MqttClientOptions Options { get; set; }

        public MqttClient Initialize()
        {
            if (Builder is null)
            {
                // Without a builder the host is the only required setting; Port may stay null and
                // the credentials may be null.
                if (String.IsNullOrWhiteSpace(Host))
                {
                    throw new InvalidOperationException("Host is required when Builder is not provided.");
                }

                Builder = new MqttClientOptionsBuilder()
                    .WithClientId(Id.ToString())
                    .WithTcpServer(Host, Port, AddressFamily.Unspecified)
                    .WithCredentials(Username, Password)
                    .WithCleanSession(true);
            }

            // Options set earlier, or by an earlier Initialize call, are kept as they are, so
            // changing Host afterwards has no effect unless Options is cleared first.
            if (Options is null)
            {
                Options = Builder.Build();
            }

            // Re-initializing disposes the old client before replacing it, so code still holding
            // the previous Client reference is left with a disposed object.
            Client?.Dispose();
            Client = new MqttClientFactory().CreateMqttClient();

            return this;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Client?.Dispose();
            }
        }
    }
}
