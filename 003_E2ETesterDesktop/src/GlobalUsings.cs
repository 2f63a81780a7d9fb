// The namespaces every desktop file may use without a using line of its own. WPF's implicit usings
// leave out System.IO, which many files need.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Data;
global using System.Windows.Input;
global using System.Windows.Media.Imaging;
global using System.Windows.Threading;
