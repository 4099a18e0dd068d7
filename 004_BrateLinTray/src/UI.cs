using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Security.Principal;
using BrateLin.Engine;

namespace BrateLin.Tray
{
}
