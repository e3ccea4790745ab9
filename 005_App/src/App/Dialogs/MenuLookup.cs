using System.Collections.Generic;

namespace App.Dialogs
{
    // Maps each pending command to its case in ServerConnection's reply switch (filled on first use).
    internal static class MenuLookup
    {
        internal static Dictionary<string, int> commandCases;
    }
}
