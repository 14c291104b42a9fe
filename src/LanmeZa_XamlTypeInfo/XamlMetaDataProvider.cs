using System.Runtime.CompilerServices;

namespace LanmeZa.LanmeZa_XamlTypeInfo;

/// <summary>
/// Signatures used to get and set members, create instances and fill collections or dictionaries of
/// XAML types.
/// </summary>
delegate void Setter(object instance, object value);
delegate object Getter(object instance);
delegate object CreateFromStringMethod(string args);
delegate object Activator();
delegate void AddToCollection(object instance, object item);
delegate void AddToDictionary(object instance, object key, object item);
delegate object BoxInstanceMethod(object instance);
