/*
 * Pickups are board items built as non-playing players that occupy one tile. Init marks their tile
 * with the Pickup flag and Destroyed clears it, while Control lets the host end a pickup's turn at
 * once. Generate chooses a free tile and a weighted type, and Create builds the matching subclass.
 * Each subclass's Taken rolls a reward for a human taker and signals a command carrying the
 * pickup's Id and the rolled values; other takers get nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace At
{
    public class Pickup : Player
    {
        /// <summary>
        /// The order matches the cases of Create; Generate picks among these with fixed weights.
        /// </summary>
        public enum Type : int
        {
            Money,
            Cargo,
            Map,
            Whirpool,
            Monster,
            ExtraSpeed
        }

        /// <summary>
        /// Reset in TurnStarted and set after the first CommandPlayerDone, so repeated Control
        /// calls signal only once per turn.
        /// </summary>
        bool MovedInThisTurn;

        public override void WriteTo(System.IO.BinaryWriter w)
        {
            base.WriteTo(w);
        }

        public override void ReadFrom(System.IO.BinaryReader r)
        {
            base.ReadFrom(r);
        }

        public Pickup(int x, int y, string icon)
        {
            // A pickup carries no speed, money, cargo or goods of its own.
            Speed = 0;
            Cargo = 0;
            Money = 0;
            Goods[(int)MatchGood.Tea] = Goods[(int)MatchGood.Spice] = Goods[(int)MatchGood.Fruit] = 0;

            ShipX = x;
            ShipY = y;

            Name = "Pickup";
            // One icon name serves both board and map display.
            MapIcon = this.Icon = icon;
        }

        public override int GetIconSize()
        {
            // Every pickup reports a fixed icon size of 128.
            return 128;
        }

        public override bool IsPlaying()
        {
            return false;
        }

        public override void Init(Match m)
        {
            base.Init(m);

            // Runs after base.Init, which supplies match; the Pickup bit stays on the tile until
            // Destroyed clears it.
            match.TileAttributes[ShipX, ShipY].Flags |= TileAttributeFlags.Pickup;
        }

        public override void Destroyed()
        {
            base.Destroyed();
            // Clears only the Pickup bit and keeps the tile's other flags.
            match.TileAttributes[ShipX, ShipY].Flags &= ~TileAttributeFlags.Pickup;
        }

        public virtual void Taken(Player p)
        {
        }

        /// <summary>
        /// Any value outside the six named types returns null.
        /// </summary>
        public static Pickup Create(int x, int y, Pickup.Type t)
        {
            switch (t)
            {
                case Type.Money:
                    return new PickupMoney(x, y);
                case Type.Cargo:
                    return new PickupCargo(x, y);
                case Type.Map:
                    return new PickupMap(x, y);
                case Type.Whirpool:
                    return new PickupWhirpool(x, y);
                case Type.Monster:
                    return new PickupMonster(x, y);
                case Type.ExtraSpeed:
                    return new PickupExtraSpeed(x, y);
                default:
                    return null;
            }
        }

        public static bool Generate(Match m, out int x, out int y, out Pickup.Type t)
        {
            // Candidate tiles must carry no attribute flags at all; the last lambda tells the
            // search which players count as pickups.
            m.FindFreePosition(out x, out y, m.Rnd, 50,
                (int tx, int ty, TileAttributeFlags flags) =>
                {
                    return flags == TileAttributeFlags.Nothing;
                },
                (Player p) => { return p is Pickup; });

            // Worked case: r = 0.55 lies in [0.5, 0.6) and gives Map; since r is in [0, 1), every
            // draw maps to exactly one type.
            float r = (float)(m.Rnd.NextDouble());

            if (r < 0.3f) // 30%
                t = Type.Money;
            else if (r < 0.5f) // 20%
                t = Type.Cargo;
            else if (r < 0.6f) // 10%
                t = Type.Map;
            else if (r < 0.8f) // 20%
                t = Type.Whirpool;
            else // 20%
                t = Type.ExtraSpeed;

            return true;
        }

        public override void TurnStarted()
        {
            MovedInThisTurn = false;
            base.TurnStarted();
        }

        public override void TurnFinished()
        {
            base.TurnFinished();
        }

        public override void Control()
        {
            // Only the host signals a pickup's turn end.
            if (!match.Game.IsHost)
                return;

            if (!MovedInThisTurn)
            {
                SignalCommand(new CommandPlayerDone()); // skip instantly
                MovedInThisTurn = true;
            }
        }

        public override void AttackLost(Player winner)
        {
            // Any attempt to make a pickup lose a fight throws.
            throw new InvalidOperationException();
        }
    }

    public class PickupMoney : Pickup
    {
        public PickupMoney() : base(0, 0, "pickup_0") { }

        public PickupMoney(int x, int y) : base(x, y, "pickup_0") { }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;

            if (hp != null)
            {
                // Random.Next excludes its upper bound, so the + 1 makes PickupMoneyMax reachable.
                int credits = match.Rnd.Next(Global.Settings.PickupMoneyMin, Global.Settings.PickupMoneyMax + 1);

                if (match.IsLooserBonusActive(hp))
                {
                    // Rounded up: 101 credits with a 1.5 multiplier give 151.5, sent as 152.
                    credits = (int)Math.Ceiling(credits * Global.Settings.LooserBonusMultiplier);
                }

                hp.SignalCommand(new CommandPickupMoney(this.Id, credits));
            }
        }
    }

    public class PickupCargo : Pickup
    {
        public PickupCargo() : base(0, 0, "pickup_1") { }

        public PickupCargo(int x, int y) : base(x, y, "pickup_1") { }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;

            if (hp != null)
            {
                // Any good index from 0 to MatchGood.Count - 1.
                int cargo_type = match.Rnd.Next((int)MatchGood.Count);
                int count = match.Rnd.Next(Global.Settings.PickupCargoMin, Global.Settings.PickupCargoMax + 1);

                if (match.IsLooserBonusActive(hp))
                {
                    count = (int)Math.Ceiling(count * Global.Settings.LooserBonusMultiplier);
                    // The cap applies only with the bonus: 7 units times 1.5 rounds up to 11, then
                    // is limited to LooserBonusCargoMax.
                    count = Math.Min(count, Global.Settings.LooserBonusCargoMax);
                }

                hp.SignalCommand(new CommandPickupCargo(this.Id, cargo_type, count));
            }
        }
    }

    public class PickupMap : Pickup
    {
        public struct PortPos
        {
            public int x; public int y;

            public PortPos(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        public PickupMap() : base(0, 0, "pickup_2") { }

        public PickupMap(int x, int y) : base(x, y, "pickup_2") { }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;

            if (hp != null)
            {
                // Collects ports the human cannot see yet, each offset one tile right and one
                // down, and reveals one of them at random.
                List<PortPos> ports = new List<PortPos>();

                foreach (Port port in match.Map.Ports)
                {
                    int mpx = 1 + port.X; // we need one column spacing
                    int mpy = 1 + port.Y; // we need one row spacing

                    // The offset cell must lie inside the visibility grid; p and hp are the same
                    // object, so both checks use one bitmap.
                    if (mpx < p.VisibleBitmap.GetLength(0)
                        && mpy < p.VisibleBitmap.GetLength(1)
                        && !hp.VisibleBitmap[mpx, mpy])
                    {
                        ports.Add(new PortPos(mpx, mpy));
                    }
                }

                if (ports.Count > 0)
                {
                    PortPos sp = ports[match.Rnd.Next(ports.Count)];
                    hp.SignalCommand(new CommandPickupMap(this.Id, sp.x, sp.y));
                }
                else
                {
                    // With no hidden port left, the command carries -1, -1 in place of a position.
                    hp.SignalCommand(new CommandPickupMap(this.Id, -1, -1));
                }
            }
        }
    }

    public class PickupWhirpool : Pickup
    {
        public PickupWhirpool() : base(0, 0, "pickup_3") { }

        public PickupWhirpool(int x, int y) : base(x, y, "pickup_3") { }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;

            if (hp != null)
            {
                int mx, my, dx, dy;

                do
                {
                    match.FindFreePosition(out mx, out my, null);
                    // Example: an offset of (6, 5) gives 61, which is not above 64, so it retries;
                    // (8, 1) gives 65 and is accepted.
                    dx = mx - hp.ShipX;
                    dy = my - hp.ShipY;
                }
                while (dx * dx + dy * dy <= 64); // 8tile min distance

                hp.SignalCommand(new CommandPickupWhirpool(this.Id, mx, my));
            }
        }
    }

    public class PickupMonster : Pickup
    {
        public PickupMonster() : base(0, 0, "pickup_4") { }

        public PickupMonster(int x, int y) : base(x, y, "pickup_4") { }

        public override void Init(Match m)
        {
            base.Init(m);
            // Half the monsters show the money icon and half the cargo icon, so they look like
            // ordinary pickups.
            MapIcon = this.Icon = (match.Rnd.Next(1000) < 500) ? "pickup_0" : "pickup_1";
        }

        public override void Taken(Player p)
        {
            HumanPlayer hp = p as HumanPlayer;

            if (hp != null)
            {
                int mx, my;

                // Needs a tile within radius 2 of the ship that is free of obstacles, ports and
                // players; if none exists, taking this pickup has no effect.
                if (match.FindFreeTileInRadius(hp.ShipX, hp.ShipY, 2,
                    TileAttributeFlags.Obstacle | TileAttributeFlags.Port | TileAttributeFlags.Player,
                    out mx, out my))
                {
                    // The callback runs once the message is answered; the answer value is not
                    // inspected.
                    match.ShowPlayerMessage(match.Game.texts["PickupMonster"],
                        (int answer) =>
                        {
                            /* generate monster, with the same level as the human that taken this pickup */
                            Monster mon = match.Game.CreateMonster(mx, my, hp.DisplayLevel, hp.DisplayLevel);
                            
                            /* make sure the monster cant strolls away from the remove ship */
                            mon.SetAI_Guard(mx, my, 8, 5);
                            mon.Speed = 5;


                            match.SignalCommand(new CommandSpawnMonster(mon));
                            // Flushed before the position lookup below, which fetches the monster
                            // from the match at (mx, my) instead of using mon, so the fight
                            // targets the Id the match holds.
                            match.FlushLocalCommands();

                            // The pickup removes itself before the fight starts.
                            match.SignalCommand(new CommandKillPlayer(this.Id));

                            Monster real_mon = match.GetPlayerAt(mx, my, null) as Monster;
                            hp.SignalCommand(new CommandStartFight(real_mon.Id));
                        },
                        hp);
                }
            }
        }
    }
}
