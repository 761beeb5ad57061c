using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("CysaLia")]
[assembly: AssemblyProduct("CysaLia")]
[assembly: AssemblyCopyright("")]
[assembly: ComVisible(false)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CysaLia.Tests")]

// The zh-CN strings ship as the neutral resources: MidContext reads the zh-CN set without fallback.
[assembly: NeutralResourcesLanguage("zh-CN")]

// Plain four-part version: GlobalResources.ProductVersion goes into new Version(...), the update
// check sends the first three parts.
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
