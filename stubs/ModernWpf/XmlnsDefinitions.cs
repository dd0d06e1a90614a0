// Stand-in for the ModernWpf UI library: its XAML namespace.
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls.Primitives")]
