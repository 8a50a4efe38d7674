/*
 * Recital hooks that do nothing: Enabled is false, Begin is empty and Finish returns null.
 */
namespace PlayerPianoMod
{
    static class Recital
    {
        public static bool Enabled => false;

        public static void Begin(WoodKit.Placement.Placed piano) {
        }

        public static string Finish(float accuracy, int diff) {
            return null;
        }
    }
}
