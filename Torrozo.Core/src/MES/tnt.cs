/*
 * Returns a new MES client for the given Fab, JC or SELDELIN, and null for any other value.
 */
using Torrozo.Core.MES.JC;
using Torrozo.Core.MES.SELDELIN;

namespace Torrozo.Core.MES
{
    public class tnt
    {
        public static FabAutoComm SelectFab(Fab fab)
        {
            switch (fab)
            {
                case Fab.JC:
                    return new JCFabAuto();
                case Fab.SELDELIN:
                    return new SELDELINFabAuto();
            }
            return null;
        }
    }
}
