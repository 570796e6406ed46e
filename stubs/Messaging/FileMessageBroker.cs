// Stand-in for the company libraries Braroro.Elvovia.TC.Libs.Messaging, .PubSub and Braroro.Elvovia.Libs.DependencyInjection,
// in place of Kafka: a topic is the file <folder>/<topic>.jsonl, a message one JSON line with its type names.
using System;
using System.IO;
using System.Text;
using System.Threading;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;
using Braroro.Elvovia.TC.Libs.PubSub;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config
{
    public class KafkaConfiguration
    {
        /// <summary>The folder that holds the topic files, relative to the program's folder.</summary>
        public string Folder { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.PubSub
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs( object message )
        {
            Message = message;
        }

        public object Message { get; }
    }
}

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public interface IDependencyResolver
    {
        IMessageBroker ResolveMessageBroker( KafkaConfiguration configuration );
    }

    public class DependencyResolver : IDependencyResolver
    {
        public IMessageBroker ResolveMessageBroker( KafkaConfiguration configuration ) => new FileMessageBroker( configuration.Folder );
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public interface IMessageBroker : IDisposable
    {
        string Name { get; set; }
        event EventHandler<MessageEventArgs> MessageReceived;
        bool Send( string topic, object message );
        bool Send( string[] topics, object message );
        void Subscribe( string topic );
    }

    public class FileMessageBroker : IMessageBroker
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
        private static readonly object WriteLock = new object();
        private readonly string folder;
        private Timer poller;
        private long position;

        public FileMessageBroker( string folder )
        {
            this.folder = Path.GetFullPath( folder, AppContext.BaseDirectory );
        }

        public string Name { get; set; }

        public event EventHandler<MessageEventArgs> MessageReceived;

        public bool Send( string topic, object message )
        {
            try
            {
                var line = JsonConvert.SerializeObject( message, Formatting.None, Settings ) + "\n";
                lock ( WriteLock )
                {
                    Directory.CreateDirectory( folder );
                    File.AppendAllText( TopicFile( topic ), line );
                }

                return true;
            }
            catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException )
            {
                Logger.Warn( $"{Name}: cannot write to topic {topic}", ex );
                return false;
            }
        }

        /// <summary>True only when the message reached every topic.</summary>
        public bool Send( string[] topics, object message )
        {
            var sent = true;
            foreach ( var topic in topics )
            {
                sent &= Send( topic, message );
            }

            return sent;
        }

        /// <summary>Raises <see cref="MessageReceived"/> for each line appended to the topic from now on.</summary>
        public void Subscribe( string topic )
        {
            var file = TopicFile( topic );
            position = File.Exists( file ) ? new FileInfo( file ).Length : 0;
            poller = new Timer( _ =>
            {
                try
                {
                    Poll( topic, file );
                }
                catch ( Exception ex )
                {
                    Logger.Warn( $"{Name}: cannot read topic {topic}", ex );
                }

                try
                {
                    poller?.Change( 200, Timeout.Infinite );
                }
                catch ( ObjectDisposedException )
                {
                    // unsubscribed by Dispose
                }
            } );
            poller.Change( 0, Timeout.Infinite );
        }

        private void Poll( string topic, string file )
        {
            if ( !File.Exists( file ) || new FileInfo( file ).Length <= position )
            {
                return;
            }

            byte[] bytes;
            using ( var stream = new FileStream( file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
            {
                stream.Position = position;
                bytes = new byte[stream.Length - position];
                stream.ReadExactly( bytes );
            }

            var end = Array.LastIndexOf( bytes, (byte)'\n' );
            if ( end < 0 )
            {
                return;
            }

            position += end + 1;
            foreach ( var line in Encoding.UTF8.GetString( bytes, 0, end ).Split( '\n', StringSplitOptions.RemoveEmptyEntries ) )
            {
                try
                {
                    MessageReceived?.Invoke( this, new MessageEventArgs( JsonConvert.DeserializeObject( line, Settings ) ) );
                }
                catch ( Exception ex )
                {
                    Logger.Warn( $"{Name}: cannot handle a message of topic {topic}", ex );
                }
            }
        }

        private string TopicFile( string topic ) => Path.Combine( folder, topic + ".jsonl" );

        public void Dispose()
        {
            poller?.Dispose();
        }
    }
}
