// WPF's implicit usings leave out System.IO, which many files need; the other namespaces come
// from the implicit usings or from the global using lines in the other files.
global using System.IO;
