[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Ambulance.Tests")]
