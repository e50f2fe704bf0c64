/*
 * Stand-in for Photon (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), whose cloud is a
 * game's server and cannot be had here. It holds only what src/ calls, over a room of two
 * processes on this machine: one hosts on a loopback port (actor 1, the master client), the other
 * joins it (actor 2). RaiseEvent encodes the event and sends it to its receivers; each incoming
 * event is decoded and handed to every callback target at the start of a frame, on the main
 * thread. HostRoom, JoinRoom and LeaveRoom are the start's way in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        /// <summary>
        /// The start's way in, for the owners of the players' views.
        /// </summary>
        public Player(int actorNumber) => ActorNumber = actorNumber;
        public int ActorNumber { get; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;

        public static PhotonView Find(int viewID) =>
            GameObject.Scene.Select(holder => holder.GetComponent<PhotonView>()).FirstOrDefault(view => view && view.ViewID == viewID);
    }

    public static class PhotonNetwork
    {
        private const byte Null = 0, Byte = 1, Int = 2, Bool = 3, Float = 4, Floats = 5, Vector = 6, Rotation = 7, Array = 8;
        private static readonly List<IOnEventCallback> Targets = new List<IOnEventCallback>();
        private static readonly ConcurrentQueue<EventData> Incoming = new ConcurrentQueue<EventData>();
        private static TcpListener listener;
        private static TcpClient peer;
        private static Player local;

        static PhotonNetwork() => EngineLoop.FrameStarted += Dispatch;

        public static bool InRoom => local != null;
        public static bool IsMasterClient => InRoom && local.ActorNumber == 1;
        public static Player MasterClient => InRoom ? new Player(1) : null;
        public static Player LocalPlayer => local ?? new Player(-1);

        public static void AddCallbackTarget(object target)
        {
            if (target is IOnEventCallback callback && !Targets.Contains(callback)) Targets.Add(callback);
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target as IOnEventCallback);

        /// <summary>
        /// The start's way in: opens a room on the loopback port as actor 1 and takes the one
        /// player who joins it.
        /// </summary>
        public static void HostRoom(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            local = new Player(1);
            TcpListener accepting = listener;
            new Thread(() =>
            {
                try
                {
                    Receive(peer = accepting.AcceptTcpClient());
                }
                catch (Exception)
                {
                    // The room was left before anyone joined.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The start's way in: joins the room on the loopback port as actor 2, trying for up to
        /// the given seconds while the host starts.
        /// </summary>
        public static void JoinRoom(int port, float seconds = 10f)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    peer = new TcpClient();
                    peer.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException) when (DateTime.UtcNow < until)
                {
                    Thread.Sleep(100);
                }
            }
            local = new Player(2);
            TcpClient joined = peer;
            new Thread(() => Receive(joined)) { IsBackground = true }.Start();
        }

        public static void LeaveRoom()
        {
            listener?.Stop();
            peer?.Close();
            listener = null;
            peer = null;
            local = null;
            Incoming.Clear();
        }

        /// <summary>
        /// Sends nothing outside a room. Others is the other player; MasterClient is the host,
        /// which is this process itself when it hosts.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write(eventCode);
            writer.Write(local.ActorNumber);
            Write(writer, eventContent);
            byte[] frame = buffer.ToArray();
            if (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient)
            {
                Incoming.Enqueue(Decode(frame));
                return true;
            }
            TcpClient other = peer;
            if (other == null || !other.Connected) return false;
            try
            {
                lock (other)
                {
                    var stream = new BinaryWriter(other.GetStream());
                    stream.Write(frame.Length);
                    stream.Write(frame);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static void Receive(TcpClient from)
        {
            try
            {
                var reader = new BinaryReader(from.GetStream());
                while (true)
                {
                    byte[] frame = reader.ReadBytes(reader.ReadInt32());
                    try
                    {
                        Incoming.Enqueue(Decode(frame));
                    }
                    catch (Exception exception) when (exception is InvalidDataException || exception is EndOfStreamException)
                    {
                        // A frame that does not decode is dropped; the next one starts cleanly.
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException || exception is EndOfStreamException)
            {
                // The other player left; the room stays open until LeaveRoom.
            }
        }

        private static void Dispatch()
        {
            while (InRoom && Incoming.TryDequeue(out EventData message))
            {
                foreach (IOnEventCallback target in Targets.ToList()) target.OnEvent(message);
            }
        }

        private static EventData Decode(byte[] frame)
        {
            var reader = new BinaryReader(new MemoryStream(frame));
            return new EventData { Code = reader.ReadByte(), Sender = reader.ReadInt32(), CustomData = Read(reader) };
        }

        private static void Write(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.Write(Null); break;
                case byte b: writer.Write(Byte); writer.Write(b); break;
                case int i: writer.Write(Int); writer.Write(i); break;
                case bool flag: writer.Write(Bool); writer.Write(flag); break;
                case float f: writer.Write(Float); writer.Write(f); break;
                case float[] floats:
                    writer.Write(Floats);
                    writer.Write(floats.Length);
                    foreach (float f in floats) writer.Write(f);
                    break;
                case Vector3 v: writer.Write(Vector); writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); break;
                case Quaternion q: writer.Write(Rotation); writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); break;
                case object[] items:
                    writer.Write(Array);
                    writer.Write(items.Length);
                    foreach (object item in items) Write(writer, item);
                    break;
                default: throw new ArgumentException("Photon cannot serialize " + value.GetType().Name);
            }
        }

        private static object Read(BinaryReader reader)
        {
            switch (reader.ReadByte())
            {
                case Null: return null;
                case Byte: return reader.ReadByte();
                case Int: return reader.ReadInt32();
                case Bool: return reader.ReadBoolean();
                case Float: return reader.ReadSingle();
                case Floats: return Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadSingle()).ToArray();
                case Vector: return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                case Rotation: return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                case Array: return Enumerable.Range(0, reader.ReadInt32()).Select(_ => Read(reader)).ToArray();
                default: throw new InvalidDataException("Unknown type in a Photon event.");
            }
        }
    }
}
