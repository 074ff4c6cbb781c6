using System;
using System.Linq;
using System.Reflection;

namespace Zennevo.LauncherTests
{
    /// <summary>Marks a test: a public method without parameters, run once on a new instance of its class.</summary>
    [AttributeUsage(AttributeTargets.Method)] sealed class TestAttribute : Attribute { }

    /// <summary>
    /// Runs every [Test] (or those whose name contains the first argument) and prints "N passed, N failed".
    /// NUnit's and xunit's runners need assemblies the Debian mono set lacks, so the launcher's tests carry their own.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Another process holding an installation's lock until its input closes (RuleTests.LockIsHeldAcrossProcesses).
            if (args.Length == 2 && args[0] == "--hold-lock") using (new Zennevo.Launcher.UpdateEngine(args[1], null).Lock()) { Console.WriteLine("locked"); Console.In.ReadToEnd(); return 0; }
            int passed = 0, failed = 0;
            foreach (MethodInfo test in typeof(Program).Assembly.GetTypes().SelectMany(t => t.GetMethods()).Where(m => m.GetCustomAttribute<TestAttribute>() != null).OrderBy(m => m.DeclaringType.Name + "." + m.Name))
            {
                string name = test.DeclaringType.Name + "." + test.Name;
                if (args.Length > 0 && name.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) < 0) continue;
                object fixture = Activator.CreateInstance(test.DeclaringType);
                try { test.Invoke(fixture, null); passed++; Console.WriteLine("PASS " + name); }
                catch (TargetInvocationException e) { failed++; Console.WriteLine("FAIL " + name + ": " + e.InnerException); }
                finally { (fixture as IDisposable)?.Dispose(); }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed == 0 && passed > 0 ? 0 : 1;
        }
    }

    static class Check
    {
        public static void That(bool condition, string what) { if (!condition) throw new Exception("Expected: " + what); }
        public static T Throws<T>(Action action, string what) where T : Exception
        {
            try { action(); }
            catch (T e) { return e; }
            catch (AggregateException e) when (e.InnerException is T inner) { return inner; }
            throw new Exception("Expected " + typeof(T).Name + ": " + what);
        }
    }
}
