/*
 * Keeps one clock shared by server and clients so that every client computes bird flocks from the
 * same time. The server sends its elapsed milliseconds on a network channel. The client turns each
 * message into an offset from its own elapsed time and exposes the result as Now.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace TalleDex.Render
{
    // Общие часы стай по времени сервера: сервер рассылает свои часы при
    //  входе игрока и раз в 30 с, клиент держит смещение к своим.
    public class BirdClock : ModSystem
    {
        /// <summary>
        /// Static because the static Now and OnMsg need it; null before the client starts and after
        /// Dispose, which makes Now return 0.
        /// </summary>
        static ICoreClientAPI capi;
        const string Channel = "talledex-birdclock";
        ICoreServerAPI sapi;
        IServerNetworkChannel sch;
        static double offsetMs; // мир_часы + offsetMs = часы сервера

        // Пришли ли часы сервера.
        public static bool Synced { get; private set; }

        // Сколько раз часы сервера скакнули больше чем на 2 с.
        public static int Jumps { get; private set; }

        // Часы сервера в секундах; 0, пока нет клиента.
        public static double Now =>
            capi == null ? 0 : (capi.World.ElapsedMilliseconds + offsetMs) / 1000.0;

        public override void Start(ICoreAPI api)
        {
            // Registered in Start, so both sides know the channel and message type before either
            // one sends.
            api.Network.RegisterChannel(Channel)
               .RegisterMessageType<BirdClockMsg>();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            sch = api.Network.GetChannel(Channel);
            api.Event.PlayerNowPlaying += p =>
                sch.SendPacket(Msg(), p);
            api.Event.RegisterGameTickListener(_ =>
                sch.BroadcastPacket(Msg()),
                30000);
        }
        BirdClockMsg Msg() => new BirdClockMsg { ServerMs = sapi.World.ElapsedMilliseconds };

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            Synced = false;
            Jumps = 0;
            api.Network.GetChannel(Channel)
               .SetMessageHandler<BirdClockMsg>(OnMsg);
        }
        static void OnMsg(BirdClockMsg m)
        {
            // Example: a server at 100000 ms and a client at 40000 ms give a target offset of
            // 60000.
            double target = m.ServerMs - capi.World.ElapsedMilliseconds;
            // Первый ответ или скачок больше 2 с — принимаем сразу, иначе
            //  плавно подтягиваем смещение.
            if (!Synced || System.Math.Abs(target - offsetMs) > 2000)
            {
                offsetMs = target;
                if (Synced) Jumps++;
                Synced = true;
            }
            else offsetMs += (target - offsetMs) * 0.3;
        }

        public override void Dispose()
        {
            // offsetMs is kept, but clearing Synced makes the first message of the next session
            // replace it.
            if (capi != null) { capi = null; Synced = false; }
        }
    }

    [ProtoContract]
    public class BirdClockMsg
    {
        [ProtoMember(1)] public long ServerMs;
    }
}
