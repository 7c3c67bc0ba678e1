using Mono.Cecil;

// Usage: IlWindowsBase <WindowsBase.dll of the Windows desktop runtime> <output path>
var m = ModuleDefinition.ReadModule(args[0]);
m.Architecture = TargetArchitecture.I386;
m.Attributes = ModuleAttributes.ILOnly;
Directory.CreateDirectory(Path.GetDirectoryName(args[1])!);
m.Write(args[1]);
