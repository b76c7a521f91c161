// Stand-in for the XNA Framework 3.1 gamer services (the README lists its parts): a gamer with a
// gamertag and the game's own tag; SignedInGamers holds one signed-in gamer per connected pad.
namespace Microsoft.Xna.Framework.GamerServices
{
    public class Gamer
    {
        public string Gamertag { get; internal set; }

        public object Tag { get; set; }

        public static SignedInGamerCollection SignedInGamers
        {
            get { return SignedInGamerCollection.Current(); }
        }
    }
}
