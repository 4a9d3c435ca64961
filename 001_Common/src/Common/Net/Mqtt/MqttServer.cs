/*
 * Wraps an MQTTnet server and the options it is created with. Initialize falls back to the default
 * endpoint when no Builder is given and builds Options only if none is set. It disposes any
 * earlier server before creating a new one, and it creates the server without starting it.
 */
using MQTTnet.Server;

namespace Common.Net.Mqtt
{
    public class MqttServer : IDisposable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public MQTTnet.Server.MqttServer Server { get; set; } = null;
        public MqttServerOptionsBuilder Builder { get; set; }
        public MqttServerOptions Options { get; set; }

        public MqttServer Initialize()
        {
            if (Builder is null)
            {
                Builder = new MqttServerOptionsBuilder()
                    .WithDefaultEndpoint();
            }

            if (Options is null)
            {
                Options = Builder.Build();
            }

            Server?.Dispose();
            Server = new MqttServerFactory().CreateMqttServer(Options);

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
                Server?.Dispose();
            }
        }
    }
}
