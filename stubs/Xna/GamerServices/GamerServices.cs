// Stand-in for the XNA Framework 3.1 (the README lists its parts): sign-in and marketplace. The
// game stays in trial mode unless a test sets Guide.SimulateTrialMode = false.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerPrivilegeException : Exception { }

    public class GamerServicesNotAvailableException : Exception { }

    public class GamerServicesComponent : IGameComponent
    {
        /// <summary>
        /// Does nothing, whereas XNA's component keeps gamer services running each frame.
        /// </summary>
        public GamerServicesComponent(Game game) { }
    }

    public static class Guide
    {
        public static bool SimulateTrialMode { get; set; } = true;
        public static bool IsTrialMode { get { return SimulateTrialMode; } }
        /// <summary>
        /// Always false, since ShowMarketplace and ShowSignIn only print a line here; XNA opens the
        /// guide and reports it visible while it shows.
        /// </summary>
        public static bool IsVisible { get { return false; } }

        public static void ShowMarketplace(PlayerIndex player) { Console.WriteLine("guide: ShowMarketplace"); }
        public static void ShowSignIn(int paneCount, bool onlineOnly) { Console.WriteLine("guide: ShowSignIn"); }
    }

    public class SignedInGamer : Gamer
    {
        internal PlayerIndex pad;

        internal SignedInGamer(PlayerIndex pad)
        {
            this.pad = pad;
            Gamertag = "Player" + ((int)pad + 1);
        }
    }

    // One signed-in gamer for each connected pad.
    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        SignedInGamerCollection(IList<SignedInGamer> gamers) : base(gamers) { }

        internal static SignedInGamerCollection Current()
        {
            List<SignedInGamer> gamers = new List<SignedInGamer>();
            for (int i = 0; i < 4; i++)
                if (GamePad.GetState((PlayerIndex)i).IsConnected)
                    gamers.Add(new SignedInGamer((PlayerIndex)i));
            return new SignedInGamerCollection(gamers);
        }

        public SignedInGamer this[PlayerIndex index]
        {
            get
            {
                foreach (SignedInGamer gamer in this)
                    if (gamer.pad == index)
                        return gamer;
                return null;
            }
        }
    }
}
