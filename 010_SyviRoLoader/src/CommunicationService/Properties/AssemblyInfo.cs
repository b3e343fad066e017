using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SyviRo.Loader.CommunicationService.Tests")]
