using System.Runtime.CompilerServices;

// The tests call the internal computation contract and readers/writers of the model classes.
[assembly: InternalsVisibleTo("RSMinerve.Tests")]
