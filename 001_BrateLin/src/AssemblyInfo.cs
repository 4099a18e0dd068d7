using System.Reflection;
using System.Runtime.CompilerServices;
[assembly: AssemblyTitle("FendaNo")]
[assembly: AssemblyCompany("Example Software Labs")]
[assembly: AssemblyProduct("BrateLin Home Security")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("BrateLin.Tests")]
