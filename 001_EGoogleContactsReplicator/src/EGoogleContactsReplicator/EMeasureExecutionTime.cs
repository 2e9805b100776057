/*
 * Times a block of code. The constructor starts a stopwatch and logs a begin line, and Dispose
 * stops it and writes the elapsed milliseconds to NLog and to System.Diagnostics.Trace, so a using
 * block gives one begin line and one duration line.
 */
using System;
using System.Diagnostics;

namespace EGoogleContactsReplicator
{
    public class EMeasureExecutionTime : IDisposable
    {
        static NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();

        private Stopwatch _stopwatch;
        private string _name;

        public EMeasureExecutionTime(string name)
        {
            _name = name;
            _stopwatch = new Stopwatch();
            _stopwatch.Start();

            _Logger.Trace("begin: {0}", _name);
        }

        public void Dispose()
        {
            _stopwatch.Stop();

            // {1:n0} prints whole milliseconds with group separators, for example 12345 as
            // "12,345" under an English culture.
            _Logger.Trace("{0} took {1:n0} ms", _name, _stopwatch.ElapsedMilliseconds);
            Trace.WriteLine(string.Format("{0} took {1:n0} ms", _name, _stopwatch.ElapsedMilliseconds));
        }
    }
}
