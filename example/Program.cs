using UnityEngine;

namespace Example
{
    public static class Program
    {
        // Loads the plug-in, plays one level for 20 s of game time and ends; what shows is the
        // plug-in's own log.
        public static void Main()
        {
            Host.Boot();
            Host.StartLevel();
            Engine.Run(20f);
        }
    }
}
