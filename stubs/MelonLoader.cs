/*
 * Stands in for MelonLoader: the MelonInfo attribute by which it finds a mod, the MelonMod base
 * with its callbacks, a Harmony instance and a logger that writes each line to standard output.
 * Loading the assembly and calling the callbacks in frame order is the host's part.
 */
using System;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; }
    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
}

public abstract class MelonMod
{
    protected MelonMod()
    {
        HarmonyInstance = new HarmonyLib.Harmony(GetType().Assembly.FullName);
        LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetName().Name);
    }
    public HarmonyLib.Harmony HarmonyInstance { get; }
    public MelonLogger.Instance LoggerInstance { get; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnDeinitializeMelon() { }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string section;
        public Instance(string section) => this.section = section;
        public void Msg(string text) => Console.WriteLine($"[{section}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{section}] [Warning] {text}");
        public void Error(string text) => Console.WriteLine($"[{section}] [Error] {text}");
    }
}
