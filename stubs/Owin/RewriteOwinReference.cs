// Build step: copies an assembly and points its references to "Owin" and "Microsoft.Owin.Security" at the
// unsigned stand-ins (no public key token), so that the compiler accepts them. Compiled with Mono's mcs against
// Mono's own Mono.Cecil. Usage: mono RewriteOwinReference.exe <input.dll> <output.dll>
using Mono.Cecil;

static class RewriteOwinReference
{
    static void Main(string[] args)
    {
        var module = ModuleDefinition.ReadModule(args[0]);
        foreach (var reference in module.AssemblyReferences)
            if (reference.Name == "Owin" || reference.Name == "Microsoft.Owin.Security")
                reference.PublicKeyToken = new byte[0];
        module.Write(args[1]);
    }
}
