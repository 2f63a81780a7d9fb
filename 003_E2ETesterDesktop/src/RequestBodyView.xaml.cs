/*
 * Code-behind for the request body editor: its buttons add an empty multipart field or load a file
 * into the selected case, and do nothing while the view model is busy or no case is selected. A
 * loaded file is base64-encoded and becomes either a new multipart part or the whole binary body.
 */
using System.Windows;
using System.Windows.Controls;
using E2ETester.Core;
namespace E2ETester.Desktop;
public partial class RequestBodyView:UserControl { public RequestBodyView()=>InitializeComponent();
 private void AddField(object s,RoutedEventArgs e){ if(DataContext is MainViewModel{Busy:false} vm&&vm.SelectedCase is { } selected)selected.Parts.Add(new BodyPart()); }
 private void AddFile(object s,RoutedEventArgs e)=>Load(true);
 private void LoadBinary(object s,RoutedEventArgs e)=>Load(false);
 private void Load(bool multipart){
   if(DataContext is not MainViewModel{Busy:false} vm||vm.SelectedCase is not { } selected)return;
   var dialog=new Microsoft.Win32.OpenFileDialog(); if(dialog.ShowDialog()!=true)return;
   try {
     // 1048576 is 1024×1024 bytes, so a file of exactly that size is still accepted.
     if(new FileInfo(dialog.FileName).Length>1048576)throw new InvalidDataException("Choose a file of 1 MB or less.");
     var bytes=File.ReadAllBytes(dialog.FileName); var value=Convert.ToBase64String(bytes);
     if(multipart)selected.Parts.Add(new BodyPart{Name="file",FileName=Path.GetFileName(dialog.FileName),Binary=true,Value=value});
     else { selected.Body=value; selected.ContentType="application/octet-stream"; }
     // Turns sending on and switches the body kind so the loaded content is what goes out.
     selected.SendBody=true; selected.BodyKind=multipart?RequestBodyKind.Multipart:RequestBodyKind.Binary; vm.Message=multipart?"File added to the multipart request.":"File loaded as a binary request body.";
   }
   catch(Exception ex) when(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException) { vm.Message="File could not be loaded; check its size and access permissions."; }
 }
}
