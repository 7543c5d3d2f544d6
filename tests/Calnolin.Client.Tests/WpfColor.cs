// Models/Models.cs names System.Windows.Media.Color; this empty stand-in lets it compile off Windows.
namespace System.Windows.Media { public struct Color { } }
