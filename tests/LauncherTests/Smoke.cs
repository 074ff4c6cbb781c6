using NUnit.Framework;
public class Smoke { [Test] public void Runs() { Assert.That(Zennevo.Launcher.UpdateEngine.Matches("/nonexistent", new Zennevo.Launcher.ReleaseFile { Size = 1, Hash = "" }), Is.False); } }
