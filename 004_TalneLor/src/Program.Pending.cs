// Names the assembly (typeof(Program)) while Program.cs waits outside the build; it joins the
// Program that Program.cs's top-level statements make, so it may stay when the start lands.
internal partial class Program;
