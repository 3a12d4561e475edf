// Stand-in for the hook assembly (On.RoR2): for each game method that the plugins hook, the
// orig_X and hook_X delegates and the event X. The game's method runs through every subscribed
// hook, each given the next as its orig, with the game's own part innermost.
using System;
using System.Linq;
using System.Linq.Expressions;

namespace On.RoR2
{
    internal static class HookChain
    {
        // Wraps orig in each hook in turn, so that the hook subscribed last runs first.
        internal static T Wrap<T>(Delegate hooks, T orig) where T : Delegate
        {
            foreach (Delegate hook in hooks?.GetInvocationList() ?? new Delegate[0])
            {
                ParameterExpression[] parameters = typeof(T).GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
                orig = Expression.Lambda<T>(Expression.Invoke(Expression.Constant(hook), parameters.Prepend<Expression>(Expression.Constant(orig))), parameters).Compile();
            }
            return orig;
        }
    }

    public static class Run
    {
        public delegate void orig_Start(global::RoR2.Run self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Run self);
        public static event hook_Start Start;
        internal static orig_Start StartChain(orig_Start orig) => HookChain.Wrap(Start, orig);
    }

    public static class Stage
    {
        public delegate void orig_FixedUpdate(global::RoR2.Stage self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.Stage self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static orig_FixedUpdate FixedUpdateChain(orig_FixedUpdate orig) => HookChain.Wrap(FixedUpdate, orig);

        public delegate void orig_RespawnCharacter(global::RoR2.Stage self, global::RoR2.CharacterMaster characterMaster);
        public delegate void hook_RespawnCharacter(orig_RespawnCharacter orig, global::RoR2.Stage self, global::RoR2.CharacterMaster characterMaster);
        public static event hook_RespawnCharacter RespawnCharacter;
        internal static orig_RespawnCharacter RespawnCharacterChain(orig_RespawnCharacter orig) => HookChain.Wrap(RespawnCharacter, orig);
    }

    public static class CharacterMaster
    {
        public delegate void orig_OnBodyDeath(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyDeath(orig_OnBodyDeath orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public static event hook_OnBodyDeath OnBodyDeath;
        internal static orig_OnBodyDeath OnBodyDeathChain(orig_OnBodyDeath orig) => HookChain.Wrap(OnBodyDeath, orig);

        public delegate global::RoR2.CharacterBody orig_Respawn(global::RoR2.CharacterMaster self, global::UnityEngine.Vector3 footPosition, global::UnityEngine.Quaternion rotation, bool tryToGroundSafely);
        public delegate global::RoR2.CharacterBody hook_Respawn(orig_Respawn orig, global::RoR2.CharacterMaster self, global::UnityEngine.Vector3 footPosition, global::UnityEngine.Quaternion rotation, bool tryToGroundSafely);
        public static event hook_Respawn Respawn;
        internal static orig_Respawn RespawnChain(orig_Respawn orig) => HookChain.Wrap(Respawn, orig);
    }

    public static class GenericPickupController
    {
        public delegate bool orig_BodyHasPickupPermission(global::RoR2.CharacterBody body);
        public delegate bool hook_BodyHasPickupPermission(orig_BodyHasPickupPermission orig, global::RoR2.CharacterBody body);
        public static event hook_BodyHasPickupPermission BodyHasPickupPermission;
        internal static orig_BodyHasPickupPermission BodyHasPickupPermissionChain(orig_BodyHasPickupPermission orig) => HookChain.Wrap(BodyHasPickupPermission, orig);
    }

    public static class PurchaseInteraction
    {
        public delegate bool orig_CanBeAffordedByInteractor(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate bool hook_CanBeAffordedByInteractor(orig_CanBeAffordedByInteractor orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public static event hook_CanBeAffordedByInteractor CanBeAffordedByInteractor;
        internal static orig_CanBeAffordedByInteractor CanBeAffordedByInteractorChain(orig_CanBeAffordedByInteractor orig) => HookChain.Wrap(CanBeAffordedByInteractor, orig);
    }

    public static class GlobalEventManager
    {
        public delegate void orig_OnPlayerCharacterDeath(global::RoR2.GlobalEventManager self, global::RoR2.DamageReport damageReport, global::RoR2.NetworkUser victimNetworkUser);
        public delegate void hook_OnPlayerCharacterDeath(orig_OnPlayerCharacterDeath orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageReport damageReport, global::RoR2.NetworkUser victimNetworkUser);
        public static event hook_OnPlayerCharacterDeath OnPlayerCharacterDeath;
        internal static orig_OnPlayerCharacterDeath OnPlayerCharacterDeathChain(orig_OnPlayerCharacterDeath orig) => HookChain.Wrap(OnPlayerCharacterDeath, orig);
    }
}
