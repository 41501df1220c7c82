// Stand-in for R2API: ContentAddition, adding content to the game stand-in's catalogs. Written from the plug-ins' calls; not R2API's code.
using EntityStates;
using RoR2;
using RoR2.Skills;

namespace R2API
{
    public static class ContentAddition
    {
        /// <summary>Adds the skill def to the SkillCatalog; false when it was already there.</summary>
        public static bool AddSkillDef(SkillDef skillDef)
        {
            return SkillCatalog.Register(skillDef);
        }

        /// <summary>Adds the state type to the EntityStateCatalog and returns it as a serializable state type.</summary>
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = EntityStateCatalog.Register(typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }
    }
}
