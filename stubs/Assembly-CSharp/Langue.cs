// A stand-in for the game's library (Assembly-CSharp.dll): only what the patcher looks for.
namespace SoftStar
{
    public class Langue
    {
        public static uint PalLangueFromSteam;

        public static uint CurLangue_from_config
        {
            get
            {
                if (PalLangueFromSteam == 0)
                {
                    PalLangueFromSteam = 2;
                }
                else
                {
                    PalLangueFromSteam = SteamLangue();
                }
                return PalLangueFromSteam;
            }
        }

        private static uint SteamLangue()
        {
            return 1;
        }
    }
}
