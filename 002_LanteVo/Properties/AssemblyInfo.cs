using System.Runtime.CompilerServices;

// The tests in tests/LanteVo.Tests drive the program's internal classes.
[assembly: InternalsVisibleTo("LanteVo.Tests")]
