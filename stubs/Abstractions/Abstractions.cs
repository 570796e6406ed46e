// Stand-in for the company library Braroro.Elvovia.TC.Libs.Abstractions: clock, constants, settings attribute,
// timer options, console logger and the extension methods the adapter calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.Now;
    }

    public static class Constants
    {
        /// <summary>The cameras' password when the settings name none.</summary>
        public static readonly byte[] CamerasDefaultPassword = Encoding.UTF8.GetBytes( "camera" );
    }

    public class ValidationException : Exception
    {
        public ValidationException( string message ) : base( message )
        {
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    /// <summary>Names the settings section a settings class is bound from.</summary>
    [AttributeUsage( AttributeTargets.Class )]
    public class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute( string name )
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    /// <summary>Due time and interval of a task's timer.</summary>
    public class TimerOptions
    {
        public TimeSpan DueTime { get; set; }
        public TimeSpan Interval { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Debug( string message, Exception ex = null ) => Write( "DEBUG", message, ex );
        public static void Info( string message, Exception ex = null ) => Write( "INFO", message, ex );
        public static void Warn( string message, Exception ex = null ) => Write( "WARN", message, ex );
        public static void Error( string message, Exception ex = null ) => Write( "ERROR", message, ex );

        private static void Write( string level, string message, Exception ex )
        {
            Console.WriteLine( $"{DateTime.Now:HH:mm:ss.fff} {level} {message}{( ex == null ? "" : " " + ex.GetType().Name + ": " + ex.Message )}" );
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty( this byte[] data ) => data == null || data.Length == 0;

        public static long ToUnixTimeSeconds( this DateTime time ) => new DateTimeOffset( time ).ToUnixTimeSeconds();

        public static string ToString( this IEnumerable<string> items, string separator ) => string.Join( separator, items );

        public static IEnumerable<T> NotNullOrEmpty<T>( this IEnumerable<T> items, Func<Exception> error )
        {
            if ( items == null || !items.Any() )
            {
                throw error();
            }

            return items;
        }

        public static TValue AddOrUpdate<TKey, TValue>( this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value )
        {
            return dictionary.AddOrUpdate( key, value, ( _, _ ) => value );
        }
    }
}
