/*
 * The class found by its BepInPlugin attribute and attached to the manager object. Awake stores
 * the instance, hands settings and the logger out, and registers the command; Update ticks
 * BlueprintControl unless it is turned off, passing any exception to AfterFault.
 */
using System;
using BepInEx;
using PeldeBex.Core;

namespace PeldeBex.Blueprints
{
    [BepInPlugin("peldebex.blueprints", "PeldeBex Blueprints", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs the placing coroutine.
        /// </summary>
        internal static Plugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            BlueprintControl.Init(new ModConfig(Config));
            Log.Init(Logger);
            BlueprintControl.RegisterCommand();
        }

        private void Update()
        {
            if (BlueprintControl.TurnedOff) return;
            try { BlueprintControl.Tick(); }
            catch (Exception ex) { BlueprintControl.AfterFault(ex); }
        }

        private void OnDestroy()
        {
            BlueprintControl.Shutdown();
        }
    }
}
