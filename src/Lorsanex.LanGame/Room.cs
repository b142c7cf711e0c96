/*
 * Holds a room's ID, name and players, keeping the players both in a list and in an array snapshot
 * that is rebuilt after each change. Every change raises PropertyChanged for "Players", so a bound
 * view receives a new array. The constructor assigns a fresh ID, which the internal setter lets
 * the client overwrite with the server's.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Lorsanex.LanGame
{
    /// <summary>
    /// 房间。
    /// </summary>
    public class Room : INotifyPropertyChanged
    {
        public Room()
        {
            PlayerList = new List<Player>();
            // Starts empty rather than null, so Players can be read at once.
            _Players = new Player[0];
            ID = Guid.NewGuid();
        }

        /// <summary>
        /// 房间ID。
        /// </summary>
        public Guid ID { get; internal set; }
        /// <summary>
        /// 房间名称。
        /// </summary>
        public string Name { get; set; }

        private List<Player> PlayerList;
        private Player[] _Players;
        /// <summary>
        /// 房间内玩家。
        /// </summary>
        public Player[] Players
        {
            // Returns the current snapshot, which is replaced rather than changed in place when
            // the players change.
            get { return _Players; }
        }

        /// <summary>
        /// 检测指定玩家是否在房间内。
        /// </summary>
        /// <param name="player">玩家。</param>
        /// <returns>玩家在房间则为true。</returns>
        public bool Contains(Player player)
        {
            return PlayerList.Contains(player);
        }

        public void Clear()
        {
            PlayerList.Clear();
            _Players = new Player[0];
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Players"));
        }

        public int Count { get { return PlayerList.Count; } }

        public void AddPlayer(Player player)
        {
            // Duplicates are kept: adding the same player twice lists it twice.
            PlayerList.Add(player);
            _Players = PlayerList.ToArray();
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Players"));
        }

        public void RemovePlayer(Player player)
        {
            // Only the first match is removed. A missing player leaves the list as is, yet
            // PropertyChanged is still raised.
            PlayerList.Remove(player);
            _Players = PlayerList.ToArray();
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Players"));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
