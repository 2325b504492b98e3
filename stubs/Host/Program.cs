// Plain stand-in for the road-design CAD host program, which can't be had here: it loads the
// subassembly library and calls its public API methods, as the host does, and no more.
using System;
using System.Reflection;

static class Program
{
    static int Main(string[] args)
    {
        Type subassembly = Assembly.LoadFrom(args[0]).GetType("Subassembly.Combibord_light_V2021", true);
        int exitCode = 0;
        for (int i = 1; i < args.Length; i++)
        {
            try
            {
                subassembly.GetMethod(args[i]).Invoke(Activator.CreateInstance(subassembly), null);
            }
            catch (Exception e)
            {
                while (e.InnerException != null) e = e.InnerException;
                Console.WriteLine(args[i] + " failed: " + e.GetType().FullName + ": " + e.Message);
                exitCode = 1;
            }
        }
        return exitCode;
    }
}
