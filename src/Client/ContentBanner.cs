/*
 * Holds one content banner's title, text, account flag and optional image; Dispose releases the
 * image and nulls it, so repeated calls do nothing.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using SoldeLin.Compatibility;
using SoldeLin.Linux;

namespace SoldeLin.Client;

public sealed class ContentBanner:IDisposable {
 public string Title; public string Text; public bool Account; public Bitmap Image;
 public void Dispose(){ if(Image!=null){Image.Dispose();Image=null;} }
}
