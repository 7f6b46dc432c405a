using System.Runtime.CompilerServices;

// The sweep model's classes are internal; the core's tests reach them directly.
[assembly: InternalsVisibleTo("MyPA.Tests")]
