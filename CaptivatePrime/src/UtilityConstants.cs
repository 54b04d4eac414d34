/*
 * The build environments that Helper.GetDevEnv returns; App picks the crash-reporting ids by them.
 */
namespace CaptivatePrime
{
    public static class UtilityConstants
    {
        public static class Env
        {
            public const int QE = 0;
            public const int QE2 = 1;
            public const int UAT = 2;
            public const int PROD = 3;
        }
    }
}
