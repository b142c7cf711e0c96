/*
 * Observable player state: ID is a fresh Guid for each instance, and each property setter stores
 * the value and then raises PropertyChanged with the property's name. Every setter except Ping is
 * internal and is written by Host and ConnectionTest during connection and probing.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Threading;

namespace Lorsanex.LanGame
{
    public class Player : INotifyPropertyChanged
    {
        public Player()
        {
            // The ID matches a player across TCP messages, UDP probes and the ConnectionTest
            // table.
            ID = Guid.NewGuid();
        }
        public Guid ID { get; private set; }
        private IPEndPoint _ConnectionIP;
        public IPEndPoint ConnectionIP
        {
            get
            {
                return _ConnectionIP;
            }
            internal set
            {
                _ConnectionIP = value;
                // PropertyChanged is raised even when the value has not changed.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("ConnectionIP"));
            }
        }
        private IPAddress _GameIP;
        public IPAddress GameIP
        {
            get
            {
                return _GameIP;
            }
            internal set
            {
                _GameIP = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("GameIP"));
            }
        }
        private string _Status;
        public string Status
        {
            get
            {
                return _Status;
            }
            internal set
            {
                _Status = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Status"));
            }
        }
        public string _Ping;
        public string Ping
        {
            get
            {
                return _Ping;
            }
            set
            {
                _Ping = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Ping"));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// ConnectionTest sets this for a probe in flight and clears it when the wait ends.
        /// </summary>
        internal AutoResetEvent ResetEvent;
    }
}
