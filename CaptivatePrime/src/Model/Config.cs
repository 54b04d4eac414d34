/*
 * The account's module switches as kept under "tenant_config": whether gamification, social
 * learning, offline learning and module reset are turned on.
 */
namespace CaptivatePrime.Model
{
    public class Config
    {
        public bool GamificationEnabled { get; set; }

        public bool EnableSocialLearning { get; set; }

        public bool EnableOffline { get; set; }

        public bool ModuleResetEnabled { get; set; }
    }
}
