// The test project reaches the plug-in's internal types (the updater's classes are internal).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BrilaZo.Tests")]
