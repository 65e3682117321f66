/*
 * Shows a window that either pins a personal ID the user already owns to one of their devices, or
 * buys a new ID, optionally free through a promo code. The constructor picks the mode by checking
 * whether the initial ID appears in the account's numbers. Owned mode calls the "number" action
 * twice, with an optional confirmation dialog between the calls. Purchase mode posts a checkout,
 * opens the payment page, and polls "order" every five seconds until a terminal state. The busy,
 * polling and closed flags keep async calls from overlapping and stop UI writes after the window
 * closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

internal sealed class PersonalNumberWindow:Window{
    readonly Runtime runtime;
    readonly LinuxAccount account;
    /// <summary>
    /// True only when the initial ID matches an id row in the account's numbers; it fixes the mode
    /// for the window's lifetime.
    /// </summary>
    readonly bool owned;
    readonly TextBox number;
    readonly ComboBox device;
    readonly TextBox promoInput=new(){MaxLength=64,Watermark="Промокод"};
    readonly TextBlock price=Ui.Text("",17,true);
    readonly CheckBox terms=new(){Content="Принимаю условия услуги"};
    readonly CheckBox consent=new(){Content="Согласен на обработку данных заказа"};
    readonly TextBlock status=Ui.Text("",14,false);
    readonly Button submit;
    /// <summary>
    /// The device combo's SelectedIndex indexes straight into this array, so both must keep the
    /// same order.
    /// </summary>
    readonly Dictionary<string,object>[] devices;
    readonly DispatcherTimer timer;
    Button? promoApply;
    /// <summary>
    /// Together with appliedNumber and appliedDevice, this records a server-accepted promo and the
    /// exact ID and device key it was quoted for.
    /// </summary>
    string? appliedPromo;
    string? appliedNumber;
    string? appliedDevice;
    bool busy,polling,closed;
    /// <summary>
    /// A nonzero value means a checkout exists; inputs stay locked and the submit button reopens
    /// the payment page instead of creating another order.
    /// </summary>
    long order;
    /// <summary>
    /// These are captured at checkout so Poll can reject replies for another ID or device, and so
    /// ForgetRequest gets the same owner, ID and device that RequestKey used.
    /// </summary>
    string? orderNumber;
    string? orderDevice;
    string? orderPaymentOwner;
    bool freeOrder;
    Uri? checkout;

    /// <summary>
    /// Adds the price line, and the promo row only when promos are enabled in account state. The
    /// handlers on the promo box, ID box and device combo make any edit drop an applied promo.
    /// </summary>
    void BuildPromo(StackPanel body){
        price.Text="Персональный ID · "+PersonalIdPayment.Price(account.State);
        body.Children.Add(price);
        if(!PersonalIdPayment.PromoEnabled(account.State))return;
        promoApply=Ui.Button("Применить",async()=>await ApplyPromo());
        Grid line=new(){ColumnDefinitions=new ColumnDefinitions("*,Auto")};
        promoInput.Margin=new Thickness(0,0,10,0);
        line.Children.Add(promoInput);
        Grid.SetColumn(promoApply,1);
        line.Children.Add(promoApply);
        body.Children.Add(Ui.Text("Промокод",13));
        body.Children.Add(line);
        promoInput.TextChanged+=(_,_)=>InvalidatePromo();
        number.TextChanged+=(_,_)=>InvalidatePromo();
        device.SelectionChanged+=(_,_)=>InvalidatePromo();
    }
    /// <summary>
    /// Always forgets the promo, but restores the paid labels only in purchase mode with no order,
    /// because otherwise the submit button shows transfer or payment text. submit may still be null
    /// when an early change event fires.
    /// </summary>
    void InvalidatePromo(){
        appliedPromo=appliedNumber=appliedDevice=null;
        if(owned||order>0)return;
        price.Text="Персональный ID · "+PersonalIdPayment.Price(account.State);
        if(!busy&&submit!=null)submit.Content="Купить ID · "+PersonalIdPayment.Price(account.State);
    }
    /// <summary>
    /// Example: a promo applied for ID 12345678 on key ab yields null once the device key becomes
    /// cd.
    /// </summary>
    string? PromoFor(string id,string key)=>appliedNumber==id&&appliedDevice==key?appliedPromo:null;
    void PromoBusy(bool value){
        // Even with value false, promo controls stay disabled while an order exists.
        promoInput.IsEnabled=!value&&order==0;
        if(promoApply!=null)promoApply.IsEnabled=!value&&order==0;
    }
    async Task ApplyPromo(){
        if(busy||closed||order>0||device.SelectedIndex<0)return;
        var id=number.Text?.Trim()??"";
        var key=AccountJson.Text(devices[device.SelectedIndex],"key","");
        var entered=promoInput.Text?.Trim()??"";
        // Issue returns a message for an unacceptable ID, or null; invalid IDs never reach the
        // server.
        var issue=PersonalIdRules.Issue(id);
        if(issue!=null){status.Text=issue;return;}
        busy=true;
        var payment=submit;
        device.IsEnabled=number.IsEnabled=payment.IsEnabled=false;
        PromoBusy(true);
        status.Text="Проверяем промокод…";
        try{
            // Any exception from the quote call or from PromoQuote.Code lands in the catch block,
            // which clears any earlier promo.
            var quote=await Task.Run(()=>account.Execute("promo-quote",new{number=id,key,promo=entered}));
            if(closed)return;
            var code=PromoQuote.Code(quote,id,key);
            appliedPromo=code;
            appliedNumber=id;
            appliedDevice=key;
            // An accepted quote is treated as a full discount: both labels switch to the free
            // wording.
            price.Text="Персональный ID · 0 ₽";
            submit.Content="Получить ID бесплатно";
            status.Text="Промокод применён. Стоимость — 0 ₽.";
        }catch(Exception problem){
            InvalidatePromo();
            status.Text=problem.Message;
        }finally{
            busy=false;
            if(!closed){
                payment.IsEnabled=device.IsEnabled=number.IsEnabled=true;
                PromoBusy(false);
                // The paid label is restored only when no promo survived, so a successful quote
                // keeps its free label.
                if(appliedPromo==null)payment.Content="Купить ID · "+PersonalIdPayment.Price(account.State);
            }
        }
    }

    internal PersonalNumberWindow(Runtime runtime,string? initial,string? selected){
        this.runtime=runtime;
        account=runtime.Account;
        SecurityWindow.Protect(runtime,this);
        // An initial ID that is not among the account's numbers starts purchase mode, with the ID
        // box editable and prefilled.
        owned=initial!=null&&AccountJson.Rows(account.State,"numbers").Any(row=>AccountJson.Text(row,"id","")==initial);
        Ui.Window(this,owned?"Перенос персонального ID":"Персональный ID",620,710);
        number=new(){Text=initial??"",IsReadOnly=owned,MaxLength=16,Watermark="От 8 до 16 цифр"};
        devices=AccountJson.Rows(account.State,"devices");
        // FindIndex gives -1 when selected is null or unknown; the next line then falls back to
        // the first device.
        device=new(){ItemsSource=devices.Select(v=>AccountJson.Text(v,"name","")+" · "+AccountJson.Text(v,"id","")).ToArray(),SelectedIndex=Array.FindIndex(devices,v=>AccountJson.Text(v,"key","")==selected)};
        if(device.SelectedIndex<0&&devices.Length>0)device.SelectedIndex=0;
        var body=Ui.Stack(Ui.Text(owned?"Ваш персональный ID":"Ваш ID — ваш выбор",24,true),
            Ui.Text(owned?"Выберите устройство для своего номера.":"Выберите удобный номер и закрепите его за своим аккаунтом.",14),
            Ui.Text("ID",14),number,
            Ui.Text("Устройство",14),device);
        if(!owned){
            BuildPromo(body);
            body.Children.Add(terms);
            body.Children.Add(Ui.Button("Условия услуги",async()=>await Ui.Notice(this,"Условия услуги",LegalDocuments.Read("id-offer"))));
            body.Children.Add(consent);
            body.Children.Add(Ui.Button("Обработка данных заказа",async()=>await Ui.Notice(this,"Обработка данных заказа",LegalDocuments.Read("order-consent"))));
            body.Children.Add(Ui.Button("Правила выбора ID",async()=>await Ui.Notice(this,"Правила выбора ID",LegalDocuments.Read("id-rules"))));
        }
        body.Children.Add(status);
        submit=Ui.Button(owned?"Закрепить ID":"Купить ID · "+PersonalIdPayment.Price(account.State),async()=>await Submit(),true);
        // With no devices, submit stays disabled; ApplyPromo and Submit also return early on index
        // -1.
        submit.IsEnabled=devices.Length>0;
        Content=Ui.Dialog(body,submit);
        timer=new(){Interval=TimeSpan.FromSeconds(5)};timer.Tick+=async(_,_)=>await Poll();
        // Setting closed lets in-flight awaits skip UI updates after the window is gone.
        Closed+=(_,_)=>{closed=true;timer.Stop();};
        // In purchase mode, a pending_order from account state is resumed: inputs lock, the timer
        // starts and one poll runs. orderNumber and orderDevice are null here, so Poll fills them
        // from the reply.
        Opened+=async(_,_)=>{
            var pending=AccountJson.Number(account.State,"pending_order");
            if(!owned&&pending>0){
                order=pending;
                SetPayment();
                await Poll();
            }
        };
    }

    // The body the account adapter's "number" action reads.
    internal static object Transfer(string number,string device,bool prepare,string? confirmation)=>new{number,device,prepare,confirmation};
    async Task Submit(){
        if(busy||closed)return;
        // While an order exists, the button only reopens the payment page and checks status; it
        // never creates a second order.
        if(order>0){
            if(checkout!=null)AccountBrowser.Open(checkout);
            await Poll();
            return;
        }
        if(device.SelectedIndex<0)return;
        var id=number.Text?.Trim()??"";
        var key=AccountJson.Text(devices[device.SelectedIndex],"key","");
        var promo=PromoFor(id,key);
        // Both checkboxes are required only in purchase mode.
        if(!owned&&terms.IsChecked!=true||!owned&&consent.IsChecked!=true){
            status.Text="Примите условия услуги и обработку данных заказа.";return;
        }
        // A typed promo code must first be applied for the current ID and device, so it is never
        // silently ignored at checkout.
        if(!owned&&!string.IsNullOrWhiteSpace(promoInput.Text)&&promo==null){
            status.Text="Нажмите «Применить» рядом с промокодом для выбранного ID и устройства.";
            return;
        }
        busy=true;var payment=submit;device.IsEnabled=number.IsEnabled=payment.IsEnabled=false;PromoBusy(true);
        try{
            if(owned){
                string? confirmation=null;
                // First call; a 409 flagged confirmation_required carries a token. If the user
                // agrees, the second call sends it; otherwise confirmation stays null.
                try{await Task.Run(()=>account.Execute("number",Transfer(id,key,true,null)));}
                catch(AccountException confirm)when(confirm.Status==409&&AccountJson.Flag(confirm.Reply,"confirmation_required")){
                    var token=AccountJson.Text(confirm.Reply,"confirmation","");
                    // If the user cancels, this returns without the second call, and the finally
                    // block still re-enables the inputs.
                    if(!await ConfirmTransfer(confirm.Message))return;
                    confirmation=token;
                }
                var approved=confirmation;
                await Task.Run(()=>account.Execute("number",Transfer(id,key,false,approved)));
                // The local device key is the lowercase hex of this runtime's identity public key;
                // only a transfer to this machine refreshes the identity plan.
                if(key==Convert.ToHexString(runtime.Identity.PublicKey).ToLowerInvariant()){
                    await Task.Run(()=>runtime.RefreshIdentityPlan());
                }
                status.Text="ID закреплён за выбранным устройством.";
                await Ui.Notice(this,"Персональный ID",status.Text);Close();
            }else{
                // The account is refreshed first so the request is built from current state.
                await Task.Run(()=>account.Refresh());
                // The promo code is appended to the owner string given to RequestKey, so free and
                // paid attempts for the same ID and device are keyed apart.
                var paymentOwner=account.Username+(promo==null?"":"\npromo:"+promo);
                var saved=PersonalIdPayment.RequestKey(Program.Profile.Path,paymentOwner,id,key);
                var request=PersonalIdPayment.Request(account.State,id,key,saved,LegalDocuments.Version("id-offer"),LegalDocuments.Version("order-consent"),promo);
                var reply=await Task.Run(()=>account.Execute("checkout",request));
                order=PersonalIdPayment.OrderId(reply);
                orderNumber=id;orderDevice=key;orderPaymentOwner=paymentOwner;
                freeOrder=promo!=null;
                var link=AccountJson.Text(reply,"checkout_url","");
                if(link.Length>0)checkout=PersonalIdPayment.ConfirmationUri(link);
                var state=PersonalIdPayment.Status(reply,order);
                // A pending order without a payment link cannot be paid, so it fails; the order id
                // is already stored, so the next poll still tracks it.
                if(state=="pending"&&checkout==null)throw new InvalidDataException("Не получена ссылка оплаты.");
                SetPayment();
                // The browser opens only for a link on a non-terminal order; an order that is
                // already terminal goes straight to Poll.
                if(checkout!=null&&!PersonalIdPayment.Terminal(state))AccountBrowser.Open(checkout);
                await Poll();
            }
        }catch(Exception problem){
            status.Text=problem.Message;
        }finally{
            busy=false;
            if(!closed){
                // Submit is re-enabled either way; ID and device unlock only when no order is
                // left.
                submit.IsEnabled=true;device.IsEnabled=number.IsEnabled=order==0;PromoBusy(false);
            }
        }
    }
    void SetPayment(){
        device.IsEnabled=number.IsEnabled=false;
        PromoBusy(true);
        // Without a checkout link, the button can only re-check payment status.
        submit.Content=checkout==null?"Проверить оплату":"Открыть страницу оплаты";
        timer.Start();
    }
    async Task Poll(){
        // The polling flag stops timer ticks and button clicks from running overlapping polls.
        if(polling||closed||order==0)return;polling=true;
        var expected=order;
        try{
            var reply=await Task.Run(()=>account.Execute("order",new{order=expected}));
            // If the window closed or the order changed during the await, the reply is discarded.
            if(closed||order!=expected)return;
            var state=PersonalIdPayment.Status(reply,expected);
            var returned=AccountJson.Text(reply,"identity","");var returnedDevice=AccountJson.Text(reply,"device","");
            // A mismatch throws into the catch block; order is not reset, so polling continues.
            if(orderNumber!=null&&returned.Length>0&&orderNumber!=returned||orderDevice!=null&&returnedDevice.Length>0&&orderDevice!=returnedDevice)throw new InvalidDataException("Заказ относится к другому ID или устройству.");
            if(orderNumber==null&&returned.Length>0){orderNumber=returned;number.Text=returned;}
            if(orderDevice==null&&returnedDevice.Length>0)orderDevice=returnedDevice;
            var link=AccountJson.Text(reply,"checkout_url","");
            if(link.Length>0)checkout=PersonalIdPayment.ConfirmationUri(link);
            status.Text=PersonalIdPayment.Message(state);
            // Non-terminal states re-run SetPayment so the label reflects a link that may just
            // have arrived.
            if(!PersonalIdPayment.Terminal(state)){SetPayment();return;}
            timer.Stop();order=0;checkout=null;
            device.IsEnabled=number.IsEnabled=true;PromoBusy(false);submit.Content="Купить ID · "+PersonalIdPayment.Price(account.State);
            if(state=="fulfilled"){
                // A free order overrides the generic fulfilled message before the notice shows it.
                if(freeOrder)status.Text="Персональный ID получен по промокоду и закреплён за устройством.";
                await Task.Run(()=>account.Refresh());
                if(returnedDevice==Convert.ToHexString(runtime.Identity.PublicKey).ToLowerInvariant())await Task.Run(()=>runtime.RefreshIdentityPlan());
                await Ui.Notice(this,"Персональный ID",status.Text);Close();
            }else if(orderNumber!=null&&orderDevice!=null&&(state=="expired"||state=="canceled"||state=="refunded"||state=="test_succeeded")){
                PersonalIdPayment.ForgetRequest(Program.Profile.Path,orderPaymentOwner??account.Username,orderNumber,orderDevice);
            }
        }catch(Exception problem){
            // Failures keep the order and timer, so the next tick retries.
            if(!closed)status.Text="Не удалось проверить оплату. Новый платёж не создаётся. "+problem.Message;
        }finally{
            polling=false;
        }
    }
    async Task<bool> ConfirmTransfer(string text){
        Window window=new(){WindowStartupLocation=WindowStartupLocation.CenterOwner};
        Ui.Window(window,"Перенос ID",520,320);
        WrapPanel actions=new(){Orientation=Orientation.Horizontal};
        actions.Children.Add(Ui.Button("Отмена",()=>window.Close(false)));
        actions.Children.Add(Ui.Button("Перенести ID",()=>window.Close(true),true));
        window.Content=Ui.Dialog(Ui.Text(text,14),actions);
        // Returns true only from the transfer button; closing the dialog any other way yields
        // default false.
        return await window.ShowDialog<bool>(this);
    }
}
