/*
 * Provides a fixed-width chat side panel: a header with an optional close button, a scrolling
 * message list, and a composer with an error line. Outgoing text goes through the send callback
 * supplied by the owner, and incoming messages arrive through Append. End locks the panel once the
 * connection is over.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
namespace SoldeLin.Linux;
public sealed class ChatPanel:Border {
 private readonly Action<string> send;private readonly StackPanel messages=new(){Spacing=10};
 private readonly ScrollViewer scroll;private readonly TextBox input=new(){Watermark="Сообщение",MaxLength=4000};
 private readonly TextBlock error=Ui.Text("",12,false);private bool active=true;
 public ChatPanel(Action<string> send,Action close=null):base(){
  this.send=send;Background=Ui.CardFill;Padding=new Thickness(16);Width=310;BorderBrush=Ui.Line;BorderThickness=new Thickness(1,0,0,0);
  var root=new DockPanel();
  var header=new DockPanel();
  if(close!=null){var closeButton=Icons.Tool("close","Закрыть чат",close,false);DockPanel.SetDock(closeButton,Dock.Right);header.Children.Add(closeButton);}
  header.Children.Add(Ui.Text("Чат",18,true));DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  var composer=Ui.Stack(error,input,Ui.Button("Отправить",Send,true));composer.Margin=new Thickness(0,12,0,0);
  DockPanel.SetDock(composer,Dock.Bottom);root.Children.Add(composer);
  scroll=new ScrollViewer{Content=messages,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
  // The scroll viewer is added last so the DockPanel gives it the space left between the header
  // and the composer.
  root.Children.Add(scroll);Child=root;
  input.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){Send();e.Handled=true;}};
 }
 private void Send(){var value=(input.Text??"").Trim();if(!active||value.Length==0)return;
  // The message is shown and the box cleared only if send returns. If send throws, the text stays
  // in the box and the exception message is shown.
  try{send(value);Append("Вы",value);input.Text="";error.Text="";}catch(Exception ex){error.Text=ex.Message;}
 }
 public void Append(string sender,string text){
  // At most 200 messages are kept, and the oldest is removed first.
  if(messages.Children.Count>=200)messages.Children.RemoveAt(0);
  messages.Children.Add(Ui.Stack(Ui.Text(sender+" · "+DateTime.Now.ToString("HH:mm"),12,true),Ui.Text(text,14,false)));
  scroll.ScrollToEnd();
 }
 public void End(){active=false;input.IsEnabled=false;error.Text="Соединение завершено";}
}
