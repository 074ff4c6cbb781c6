using NUnitLite;
static class TestProgram { static int Main(string[] args) { return new AutoRun(typeof(TestProgram).Assembly).Execute(args); } }
