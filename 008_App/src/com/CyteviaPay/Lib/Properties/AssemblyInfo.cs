using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CashMachine")]
