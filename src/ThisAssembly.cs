using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
	internal const string AssemblyConfiguration = "Release";

	internal const string AssemblyFileVersion = "1.0.2.31785";

	internal const string AssemblyInformationalVersion = "1.0.2+7c296424c6";

	internal const string AssemblyName = "Resto.Front.Api.VtbSbpPlugin";

	internal const string AssemblyTitle = "Resto.Front.Api.VtbSbpPlugin";

	internal const string AssemblyVersion = "1.0.0.0";

	internal const string GitCommitId = "7c296424c63e98e553a05e9b7e14728a208132b2";

	internal static readonly DateTime GitCommitDate = new DateTime(639053569000000000L, DateTimeKind.Utc);

	internal static readonly DateTime GitCommitAuthorDate = new DateTime(639053569000000000L, DateTimeKind.Utc);

	internal const bool IsPrerelease = false;

	internal const bool IsPublicRelease = true;

	internal const string RootNamespace = "Resto.Front.Api.VtbSbpPlugin";
}
