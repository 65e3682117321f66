/*
 * Builds the Avalonia dialogs for one-time-code protection of remote connections. Qr turns a QR
 * code into a bitmap, and Request asks for a code on the UI thread. Setup shows an enrolment flow
 * (new secret, QR code, confirmation, recovery codes) or a disable flow, depending on whether the
 * runtime reports protection as on. It runs the actual enabling and disabling on background tasks
 * and clears the secret, the entered text and the bitmap when the dialog closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using QRCoder;
using SoldeLin.Compatibility;
namespace SoldeLin.Linux;
internal static class AuthenticatorWindow {
 internal static unsafe WriteableBitmap Qr(string uri){
  using var generator=new QRCodeGenerator();
  using var data=generator.CreateQrCode(uri,QRCodeGenerator.ECCLevel.M);
  // Each module becomes a 5×5 pixel block, so a 29-module matrix gives a 145×145 bitmap.
  var matrix=data.ModuleMatrix;var scale=5;var size=matrix.Count*scale;
  var bitmap=new WriteableBitmap(new PixelSize(size,size),new Vector(96,96),PixelFormat.Bgra8888,AlphaFormat.Opaque);
  // Rows are addressed through RowBytes so any stride padding is skipped. Dark modules are opaque
  // black and light ones opaque white.
  using(var frame=bitmap.Lock())for(var y=0;y<size;y++){var row=(uint*)(frame.Address+y*frame.RowBytes);for(var x=0;x<size;x++)row[x]=matrix[y/scale][x/scale]?0xFF000000:0xFFFFFFFF;}
  return bitmap;
 }
 internal static async Task<char[]>Request(Window owner,string error){
  var value=await Dispatcher.UIThread.InvokeAsync(async()=>await Ui.Prompt(owner,"Код подтверждения",string.IsNullOrEmpty(error)?"Введите 6 цифр из аутентификатора или резервный код.":error,true,"6 цифр или резервный код","Подтвердить",32));
  // A cancelled prompt yields null. If ConfirmationCode extracts six characters, that code is
  // returned; anything else is returned trimmed as typed, such as a recovery code.
  if(value==null)return null;var code=Authenticator.ConfirmationCode(value);return(code.Length==6?code:value.Trim()).ToCharArray();
 }
 internal static async Task Setup(Window owner,Runtime runtime){
  var enabled=runtime.RemoteAuthenticatorEnabled;
  var secret=enabled?null:Authenticator.NewSecret();WriteableBitmap qr=null;
  var window=new Window{WindowStartupLocation=WindowStartupLocation.CenterOwner};SecurityWindow.Protect(runtime,window);Ui.Window(window,"Защита подключения",620,710);
  window.MinHeight=440;
  var content=Ui.Stack(Ui.Text(enabled?"Двухфакторная защита включена":"Подключить защиту",23,true),Ui.Text("Код будет запрашиваться при удалённом подключении к этому компьютеру. Защита личного кабинета настраивается отдельно.",14,false));
  var message=Ui.Text("",14,false);
  // Disabling accepts up to 32 characters because a recovery code may be entered, while enrolment
  // caps input at 12.
  var code=new TextBox{Watermark=enabled?"Код из аутентификатора или резервный код":"6 цифр из аутентификатора",MaxLength=enabled?32:12};
  if(!enabled){
   content.Children.Add(Ui.Text("1. Добавьте компьютер EvveRa в аутентификатор по QR-коду или ключу.",15,true));
   qr=Qr(Authenticator.Uri(secret,"Компьютер "+runtime.Identity.Id));content.Children.Add(new Image{Source=qr,Width=230,Height=230,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left});
   var copy=Ui.Button("Скопировать ключ",async()=>{if(window.Clipboard!=null)await window.Clipboard.SetTextAsync(secret);message.Text="Ключ скопирован";},false);content.Children.Add(copy);
   content.Children.Add(Ui.Text("2. Вернитесь сюда и введите текущие 6 цифр из аутентификатора.",15,true));
  }else{
   content.Children.Add(Ui.Text("Для отключения введите новый код с телефона или резервный код.",14,false));
  }
  content.Children.Add(code);content.Children.Add(message);
  // action starts as null because its handler refers to its own button. The button is disabled
  // while a request runs and re-enabled in finally.
  Button action=null;action=Ui.Button(enabled?"Отключить защиту":"Включить защиту",async()=>{
   // An ArgumentException from the runtime is reported as a wrong code, and any other exception as
   // a failed save.
   action.IsEnabled=false;try{
    if(enabled){
     var value=code.Text?.Trim()??"";
     if(!await Task.Run(()=>runtime.DisableAuthenticator(value))){message.Text="Код не подошёл. Дождитесь нового кода или введите резервный.";return;}
     code.Text="";window.Close();return;
    }
    var proof=Authenticator.ConfirmationCode(code.Text??"");if(proof.Length==0){message.Text="Введите 6 цифр из аутентификатора.";return;}
    // On success the form is replaced by the recovery codes. The returned array is cleared and the
    // secret dropped once the codes are joined into the text box.
    var recovery=await Task.Run(()=>runtime.EnableAuthenticator(secret,proof));code.Text="";
    content.Children.Clear();content.Children.Add(Ui.Text("Защита включена",24,true));
    content.Children.Add(Ui.Text("Сохраните резервные коды в безопасном месте. Каждый можно использовать один раз, если телефон недоступен.",14,false));
    var recoveryText=new TextBox{Text=string.Join(Environment.NewLine,recovery),IsReadOnly=true,AcceptsReturn=true,MinHeight=260};
    content.Children.Add(recoveryText);
    content.Children.Add(Ui.Button("Скопировать резервные коды",async()=>{if(window.Clipboard!=null)await window.Clipboard.SetTextAsync(recoveryText.Text??"");},false));
    content.Children.Add(Ui.Button("Коды сохранены",()=>{recoveryText.Text="";window.Close();},true));
    Array.Clear(recovery);secret=null;
   }catch(Exception error){message.Text=error is ArgumentException?"Код не подошёл. Выберите запись этого компьютера и дождитесь нового кода.":"Не удалось сохранить защиту. Проверьте соединение и повторите попытку.";}
   finally{action.IsEnabled=true;}
  },true);
  content.Children.Add(action);content.Children.Add(Ui.Button("Закрыть",window.Close,false));
  window.Content=new ScrollViewer{HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,Content=new Border{Padding=new Thickness(24),Child=content}};
  // However the dialog closes, the entered code and the secret are cleared and the QR bitmap is
  // disposed.
  try{await window.ShowDialog(owner);}finally{code.Text="";secret=null;qr?.Dispose();}
 }
}
