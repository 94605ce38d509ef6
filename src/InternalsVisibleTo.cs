using System.Resources;
using System.Runtime.CompilerServices;

[assembly: NeutralResourcesLanguageAttribute("ru-RU")]
