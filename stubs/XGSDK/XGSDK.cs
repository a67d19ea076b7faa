// Stand-in for the Xigua payment SDK (global namespace: XGSDK2, XGSDKCallback, XGSDKCallbackImpl,
// XGSDKEntity, XiguaPaymentArgs). No payment can be made here: a pay request is answered as not paid
// (cancelled). Only a test's own call (XGSDK2.AnswerNextPaymentPaid) makes the next one answer paid.
using System;
using System.Collections.Generic;

public class XGSDKEntity
{
    public class RoleInfo
    {
        public string Uid;
        public string RoleId;
        public string RoleName;
        public string RoleLevel;
        public string ServerId;
        public string ZoneId;
    }

    public class PayInfo
    {
        public string Uid;
        public string RoleId;
        public string RoleName;
        public string RoleLevel;
        public string ServerId;
        public string ZoneId;
        public string CurrencyName;
        public string ProductId;
        public string ProductName;
        public string ProductDesc;
        public string ProductUnit;
        public int ProductQuantity;
        public int TotalAmount;
        public int PayAmount;
    }
}

/// <summary>The answer to a pay request: code "200" is paid; anything else is not.</summary>
public class XiguaPaymentArgs : EventArgs
{
    public const string CodePaid = "200";
    public const string CodeCancelled = "-1";

    public string code;
    public string msg;
    public XGSDKEntity.PayInfo payInfo;

    public XiguaPaymentArgs(string code, string msg, XGSDKEntity.PayInfo payInfo)
    {
        this.code = code;
        this.msg = msg;
        this.payInfo = payInfo;
    }
}

/// <summary>The SDK's callback receiver.</summary>
public abstract class XGSDKCallback
{
    static XGSDKCallback s_Instance;

    public static XGSDKCallback getInstance()
    {
        if (s_Instance == null)
        {
            s_Instance = new XGSDKCallbackImpl();
        }
        return s_Instance;
    }

    public abstract void onPayResult(XiguaPaymentArgs args);
}

public class XGSDKCallbackImpl : XGSDKCallback
{
    public event Action<XiguaPaymentArgs> PaymentCallback;

    public override void onPayResult(XiguaPaymentArgs args)
    {
        Action<XiguaPaymentArgs> handler = PaymentCallback;
        if (handler != null)
        {
            handler(args);
        }
    }
}

public class XGSDK2
{
    static readonly XGSDK2 s_Instance = new XGSDK2();
    readonly List<XGSDKEntity.PayInfo> _requests = new List<XGSDKEntity.PayInfo>();
    bool _answerNextPaid;

    public static XGSDK2 instance
    {
        get { return s_Instance; }
    }

    /// <summary>The pay requests made so far.</summary>
    public IList<XGSDKEntity.PayInfo> payRequests
    {
        get { return _requests.AsReadOnly(); }
    }

    /// <summary>Test hook: the next pay request is answered as paid (nothing else can make it so).</summary>
    public void AnswerNextPaymentPaid()
    {
        _answerNextPaid = true;
    }

    public void pay(XGSDKEntity.PayInfo payInfo)
    {
        _requests.Add(payInfo);
        bool paid = _answerNextPaid;
        _answerNextPaid = false;
        XGSDKCallback.getInstance().onPayResult(paid
            ? new XiguaPaymentArgs(XiguaPaymentArgs.CodePaid, string.Empty, payInfo)
            : new XiguaPaymentArgs(XiguaPaymentArgs.CodeCancelled, string.Empty, payInfo));
    }
}
