namespace TelreRex.Exporter.Codec.MediaFilter.Backends;

// A single filter instance described by its factory name, its options and its label.
internal readonly record struct FilterNode(string Name, string Args, string Label);
