/*
 * Logs caught exceptions to a hidden text file and binds a Ctrl+Alt+O shortcut to a window for
 * viewing them. ExceptionAssist flattens each exception into an ExceptionInformation: the throwing
 * method, source position, the chain of messages, any ErrorCode and caller text. It then hands
 * those strings to a Record bound to "_$error$_.txt". WindowsHotKey is a NativeWindow that
 * registers system-wide hotkeys through user32. It keeps an ID-to-callback list and runs the
 * matching callback when a WM_HOTKEY message reaches its window procedure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Reflection;

/*
 * 前置条件：
 *      1.添加异常处理模块必须在Form构造函数初始化过UI模块的情况下
 *      2.Form的初始化语句必须要有一个this.KeyPreview=true来保证快捷键正常注入
 *      2.重写Dispose函数时，由于ExceptionAssist中的EventContainer如果被释放将导致异常处理函数无法正常执行
 */

/// <summary>
/// 栈追踪是从当前方法开始向上一直找到异常最初抛出的地方
/// stack index从0开始，所以你不能把异常信息传递给“全局异常捕捉器”，因为没有加入try语句的方法，异常无法回溯其所在的位置
/// 同时，也不能将异常信息传递给“主窗体AssistButton响应”，因为click事件也是异常传播的一个路径
/// 
/// 一般情况下，你输入的异常处理语句都应该是catch(Exception e){...}
/// 而在Add()方法中，异常传播路径回溯设计的是从out catch(Exception e){}这一层开始
/// 注：测试时的异常处理中不要写Handle语句
/// </summary>
/// 

public class ExceptionAssist
{
    private WindowsShortcutKey WSK;
    private bool _IsCloseTest;

    /// <summary>
    /// Writes rows to the hidden error file; created in the constructor and used by both
    /// field-filling Add overloads.
    /// </summary>
    private Record ErrorFileHandler;

    public bool IsCloseTest
    {
        get { return _IsCloseTest; }
        set { _IsCloseTest = value; }
    }
    private ExceptionMonitor EM = new ExceptionMonitor();

    /// <summary>
    /// The host form's shortcut re-creates the monitor if it was closed and disposed. Each new
    /// monitor needs its own hide binding, so the binding is registered again inside the show
    /// callback. A null host skips all shortcut wiring, but the error file is still prepared.
    /// </summary>
    public ExceptionAssist(Form ShortcutKeyHostForm) {
        if (ShortcutKeyHostForm != null) {
            EM.Text = ShortcutKeyHostForm.Text + " - 异常监测器";
            WSK = new WindowsShortcutKey(ShortcutKeyHostForm);
            WSK.RegisterShortcutKey(null, Keys.O | Keys.Control | Keys.Alt, delegate() {
                if (EM == null || EM.IsDisposed)
                {
                    EM = new ExceptionMonitor();
                    EM.Text = ShortcutKeyHostForm.Text + " - 异常监测器";
                    WSK.RegisterShortcutKey(EM, Keys.O | Keys.Control | Keys.Alt, delegate() {
                        EM.Hide();
                    });
                }
                EM.Show();
            });
            WSK.RegisterShortcutKey(EM, Keys.O | Keys.Control | Keys.Alt, delegate()
            {
                EM.Hide();
            });
        }

        // The relative path resolves against the current working directory. The create stream is
        // disposed right after the Hidden attribute is set, so Record can open the file
        // afterwards.
        if (!File.Exists("_$error$_.txt"))
        {
            using (File.Create("_$error$_.txt"))
            {
                File.SetAttributes("_$error$_.txt", FileAttributes.Hidden);
            }
        }

        ErrorFileHandler = new Record("_$error$_.txt");
    }

    public void Add(Exception OriginalException) { Add(OriginalException, ""); }

    /// <summary>
    /// The fields are filled only for ordinary exceptions while EnableRuntimeMonitor is false.
    /// Otherwise every field stays null and that all-null row is still passed to the record.
    /// </summary>
    public void Add(Exception OriginalException, string SelfdefinitionExceptionInformation) {
        ExceptionInformation EI = new ExceptionInformation();

        if (!(OriginalException is InternalException || _EnableRuntimeMonitor)) {
            // Frame 0 of an exception's stack trace is the method that threw, not the method that
            // caught.
            EI.MethodName = new StackTrace(OriginalException, true).GetFrame(0).GetMethod().Name;

            EI.OriginalMessage = OriginalException.Message;
            // Appends each nested InnerException message, outermost first; for example outer "A",
            // inner "B", inner "C" gives "A|B|C".
            for (Exception e = OriginalException; e.InnerException != null; e = e.InnerException)
                EI.OriginalMessage = EI.OriginalMessage + "|" + e.InnerException.Message;

            // Reads an ErrorCode property by reflection when the exception type has one, for
            // example the ErrorCode of ExternalException. Types without it leave the field null.
            EI.ErrorCode = OriginalException.GetType().GetProperty("ErrorCode") == null ? null : OriginalException.GetType().GetProperty("ErrorCode").GetValue(OriginalException, null).ToString();

            string FileName;
            StackFrame Frame = new StackTrace(OriginalException, true).GetFrame(0);
            // GetFileName returns null when no debug symbols are available, so file name, line and
            // column then stay null.
            if ((FileName = Frame.GetFileName()) != null) {
                // Keeps only the part after the last backslash, so "C:\src\Form1.cs" becomes
                // "Form1.cs". A path with no backslash gives index -1 + 1 = 0 and stays whole.
                FileName = FileName.Substring(FileName.LastIndexOf('\\') + 1);

                EI.FileName = FileName;
                EI.FileColumnNumber = Frame.GetFileColumnNumber().ToString();
                EI.FileLineNumber = Frame.GetFileLineNumber().ToString();
            }

            EI.SelfdefinitionMessage = SelfdefinitionExceptionInformation;
            EI.Time = DateTime.Now.ToString();
        }

        ErrorFileHandler.Add(EI.Time, EI.MethodName, EI.FileName, EI.FileLineNumber, EI.FileColumnNumber, EI.ErrorCode, EI.OriginalMessage, EI.SelfdefinitionMessage);
    }
 
    /// <summary>
    /// Same as the string overload, but the caller text is built from any number of values.
    /// </summary>
    public void Add(Exception OriginalException, params object[] fragmentInfos)
    {
        ExceptionInformation EI = new ExceptionInformation();

        if (!(OriginalException is InternalException || _EnableRuntimeMonitor))
        {
            EI.MethodName = new StackTrace(OriginalException, true).GetFrame(0).GetMethod().Name;

            EI.OriginalMessage = OriginalException.Message;
            for (Exception e = OriginalException; e.InnerException != null; e = e.InnerException)
                EI.OriginalMessage = EI.OriginalMessage + "|" + e.InnerException.Message;

            EI.ErrorCode = OriginalException.GetType().GetProperty("ErrorCode") == null ? null : OriginalException.GetType().GetProperty("ErrorCode").GetValue(OriginalException, null).ToString();

            string FileName;
            StackFrame Frame = new StackTrace(OriginalException, true).GetFrame(0);
            if ((FileName = Frame.GetFileName()) != null)
            {
                FileName = FileName.Substring(FileName.LastIndexOf('\\') + 1);
                EI.FileName = FileName;
                EI.FileColumnNumber = Frame.GetFileColumnNumber().ToString();
                EI.FileLineNumber = Frame.GetFileLineNumber().ToString();
            }

            // Each value's ToString is followed by one space, so (404, "x") gives "404 x ". A null
            // array yields an empty string.
            string Sample = "";
            int count = fragmentInfos == null ? 0 : fragmentInfos.Length;
            for (int i = 0; i < count; i++)
            {
                Sample += fragmentInfos[i].ToString() + " ";
            }
            EI.SelfdefinitionMessage = Sample;
            EI.Time = DateTime.Now.ToString();
        }

        ErrorFileHandler.Add(EI.Time, EI.MethodName, EI.FileName, EI.FileLineNumber, EI.FileColumnNumber, EI.ErrorCode, EI.OriginalMessage, EI.SelfdefinitionMessage);
    }

    public bool Send(string Message) {
        return false;
    }

    private bool _EnableRuntimeMonitor;
    public bool EnableRuntimeMonitor {
        get { return _EnableRuntimeMonitor; }
        set { _EnableRuntimeMonitor = value; }
    }

    /// <summary>
    /// Throws and catches an exception with the given text and records it through the string
    /// overload, which makes the test row point at this method. IsCloseTest set to true turns this
    /// off.
    /// </summary>
    public void Test(string Text) {
        if (_IsCloseTest)
            return;

        try {
            throw new Exception("异常测试：" + Text);
        }
        catch (Exception e) {
            Add(e, Text);
        }
    }
}

/// <summary>
/// 专供该页面在内部抛出异常而不暴露给上层(catch(Exception e))的时候使用
/// </summary>
/// 

public class InternalException : Exception
{
    /// <summary>
    /// Captures the current stack with file information at construction.
    /// </summary>
    StackTrace stCurrent = new StackTrace(true);
    public InternalException()
	{
	}
}

/// <summary>
/// A plain string bag; unset fields are null.
/// </summary>
public class ExceptionInformation
{
    public string FileName;
    public string FileColumnNumber;
    public string FileLineNumber;
    public string ErrorCode;
    public string OriginalMessage;
    public string SelfdefinitionMessage;
    public string MethodName;
    public string Time;
    public ExceptionInformation() { }
}


/// <summary>
/// The window shown and hidden by the Ctrl+Alt+O binding. It lays out a four-column grid, two
/// ExceptionInfoPanel controls and option checkboxes.
/// </summary>
class ExceptionMonitor : Form
{
    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.CheckBox chkRuntimeOutput;
    private System.Windows.Forms.GroupBox groupBox1;
    private DataGridView dataGridView1;
    private DataGridViewTextBoxColumn ExceptionID;
    private DataGridViewTextBoxColumn ExcetptionType;
    private DataGridViewTextBoxColumn Selfdefinetion;
    private DataGridViewTextBoxColumn Originnal;
    private System.Windows.Forms.CheckBox chkFilterKnownError;
    private ExceptionInfoPanel exceptionInfoPanel2;
    private ExceptionInfoPanel exceptionInfoPanel1;
    private Button btnSend;
    
    public ExceptionMonitor()
    {
        InitializeComponent();
    }

    private void ExceptionMonitor_KeyPress(object sender, KeyPressEventArgs e)
    {
    }

    private void ExceptionMonitor_FormClosing(object sender, FormClosingEventArgs e)
    {
        
    }
    
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.chkRuntimeOutput = new System.Windows.Forms.CheckBox();
        this.groupBox1 = new System.Windows.Forms.GroupBox();
        this.chkFilterKnownError = new System.Windows.Forms.CheckBox();
        this.dataGridView1 = new System.Windows.Forms.DataGridView();
        this.ExceptionID = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.ExcetptionType = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.Selfdefinetion = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.Originnal = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.exceptionInfoPanel1 = new ExceptionInfoPanel();
        this.exceptionInfoPanel2 = new ExceptionInfoPanel();
        this.btnSend = new System.Windows.Forms.Button();
        this.groupBox1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
        this.SuspendLayout();
        // 
        // chkRuntimeOutput
        // 
        this.chkRuntimeOutput.AutoSize = true;
        this.chkRuntimeOutput.Location = new System.Drawing.Point(383, 30);
        this.chkRuntimeOutput.Name = "chkRuntimeOutput";
        this.chkRuntimeOutput.Size = new System.Drawing.Size(72, 16);
        this.chkRuntimeOutput.TabIndex = 0;
        this.chkRuntimeOutput.Text = "实时输出";
        this.chkRuntimeOutput.UseVisualStyleBackColor = true;
        // 
        // groupBox1
        // 
        this.groupBox1.Controls.Add(this.chkFilterKnownError);
        this.groupBox1.Controls.Add(this.chkRuntimeOutput);
        this.groupBox1.Location = new System.Drawing.Point(12, 3);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Size = new System.Drawing.Size(461, 68);
        this.groupBox1.TabIndex = 1;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "查看选项";
        // 
        // chkFilterKnownError
        // 
        this.chkFilterKnownError.AutoSize = true;
        this.chkFilterKnownError.Location = new System.Drawing.Point(273, 29);
        this.chkFilterKnownError.Name = "chkFilterKnownError";
        this.chkFilterKnownError.Size = new System.Drawing.Size(96, 16);
        this.chkFilterKnownError.TabIndex = 1;
        this.chkFilterKnownError.Text = "过滤已知错误";
        this.chkFilterKnownError.UseVisualStyleBackColor = true;
        // 
        // dataGridView1
        // 
        this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ExceptionID,
            this.ExcetptionType,
            this.Selfdefinetion,
            this.Originnal});
        this.dataGridView1.Location = new System.Drawing.Point(12, 91);
        this.dataGridView1.Name = "dataGridView1";
        this.dataGridView1.RowTemplate.Height = 23;
        this.dataGridView1.Size = new System.Drawing.Size(461, 106);
        this.dataGridView1.TabIndex = 2;
        // 
        // ExceptionID
        // 
        this.ExceptionID.HeaderText = "错误ID";
        this.ExceptionID.Name = "ExceptionID";
        // 
        // ExcetptionType
        // 
        this.ExcetptionType.HeaderText = "错误类型";
        this.ExcetptionType.Name = "ExcetptionType";
        // 
        // Selfdefinetion
        // 
        this.Selfdefinetion.HeaderText = "自定义错误信息";
        this.Selfdefinetion.Name = "Selfdefinetion";
        this.Selfdefinetion.Width = 150;
        // 
        // Originnal
        // 
        this.Originnal.HeaderText = "原始错误信息";
        this.Originnal.Name = "Originnal";
        this.Originnal.Width = 150;
        // 
        // exceptionInfoPanel1
        // 
        this.exceptionInfoPanel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(241)))), ((int)(((byte)(241)))), ((int)(((byte)(241)))));
        this.exceptionInfoPanel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.exceptionInfoPanel1.Location = new System.Drawing.Point(12, 205);
        this.exceptionInfoPanel1.Name = "exceptionInfoPanel1";
        this.exceptionInfoPanel1.Size = new System.Drawing.Size(425, 101);
        this.exceptionInfoPanel1.TabIndex = 4;
        // 
        // exceptionInfoPanel2
        // 
        this.exceptionInfoPanel2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(241)))), ((int)(((byte)(241)))), ((int)(((byte)(241)))));
        this.exceptionInfoPanel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.exceptionInfoPanel2.Location = new System.Drawing.Point(12, 312);
        this.exceptionInfoPanel2.Name = "exceptionInfoPanel2";
        this.exceptionInfoPanel2.Size = new System.Drawing.Size(425, 101);
        this.exceptionInfoPanel2.TabIndex = 4;
        // 
        // btnSend
        // 
        this.btnSend.Location = new System.Drawing.Point(350, 435);
        this.btnSend.Name = "btnSend";
        this.btnSend.Size = new System.Drawing.Size(123, 23);
        this.btnSend.TabIndex = 5;
        this.btnSend.Text = "将异常发送到邮箱";
        this.btnSend.UseVisualStyleBackColor = true;
        // 
        // ExceptionMonitor
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(498, 470);
        this.Controls.Add(this.btnSend);
        this.Controls.Add(this.exceptionInfoPanel1);
        this.Controls.Add(this.exceptionInfoPanel2);
        this.Controls.Add(this.dataGridView1);
        this.Controls.Add(this.groupBox1);
        this.Name = "ExceptionMonitor";
        this.Text = "异常检视器";
        this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.ExceptionMonitor_KeyPress);
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExceptionMonitor_FormClosing);
        this.groupBox1.ResumeLayout(false);
        this.groupBox1.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
        this.ResumeLayout(false);

    }

    #endregion
}

/// <summary>
/// A hidden native window that receives WM_HOTKEY messages for the keys registered through it.
/// </summary>
public class WindowsHotKey : NativeWindow
{
    /// <summary> 
    /// 要定义热键的窗口的句柄 
    /// </summary> 
    private Form HotKeyHost;

    public delegate void CallbackFunc();

    /// <summary> 
    /// 设置后临时的快捷键失效标志，当为真时再次按下快捷键脚本不会执行，直到该标志再次被置位。 
    /// 在事件触发频繁的情况使用,使用时在拦截方法中置位,解除拦截时清零. 
    /// </summary> 
    public bool HotKeyContinuelyPlayMode = true;

    /// <summary>是否抬起了最后的键，处理连发用</summary>
    private bool IsKeyUp = true;

    /// <summary> 
    /// 热键ID列表 
    /// </summary> 
    private System.Collections.ArrayList HotKeyArrList = new System.Collections.ArrayList();

    /// <summary> 
    /// 注册系统热键 
    /// </summary> 
    /// <param name="hWnd">要定义热键的窗口的句柄</param>  
    /// <param name="id">定义热键ID（不能与其它ID重复）</param>   
    /// <param name="control">你要附加的一个或多个修改控制键(ALT,CTRL;SHIFT;WINDOWS?)</param>  
    /// <param name="vk">定义热键的内容</param> 
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, KeyModifiers control, Keys vk);

    /// <summary> 
    /// 卸载快捷键 
    /// </summary> 
    /// <param name="hWnd">要取消热键的窗口的句柄</param>  
    /// <param name="id">要取消热键的ID（不能与其它ID重复）</param>   
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    /// <summary> 
    /// 构造函数,。 
    /// </summary> 
    public WindowsHotKey() { }
    /// <summary> 
    /// 构造函数
    /// </summary> 
    /// <param name="hotKey">定义热键的内容 支持组合按键(Keys.Control|Keys.Alt|Keys.S)<param>
    /// <param name="msgHandler">执行的委托事件</param>
    public WindowsHotKey(System.Windows.Forms.Keys hotKey, Delegate msgHandler)
    {
    }
    /// <summary> 
    /// 析构函数,释放快捷键 
    /// </summary> 
    ~WindowsHotKey()
    {
        // Iterates over a copy because UnregHotKey removes entries from HotKeyArrList.
        foreach (System.Collections.ArrayList item in HotKeyArrList.ToArray())
        {
            UnregHotKey((int)item[0]);
        }
        this.DestroyHandle();
    }

    /// <summary> 
    /// 卸载快捷键 
    /// </summary> 
    /// <param name="key">定义热键的内容</param>  
    public bool UnregHotKey(Keys key)
    {
        // The ID is the full Keys value including modifier bits, the same ID RegHotKey(Keys, ...)
        // registers with. That lets the same Keys value unregister it.
        int msgId = (int)key;
        return UnregHotKey(msgId);
    }

    /// <summary> 
    /// 卸载快捷键 
    /// </summary> 
    /// <param name="msgId">要取消热键的ID（不能与其它ID重复）</param>   
    public bool UnregHotKey(int msgId)
    {
        // The list entry is removed only when the system call succeeds. The break is required
        // because removing during foreach would break the enumerator.
        if (UnregisterHotKey(this.Handle, msgId))
        {
            foreach (System.Collections.ArrayList item in HotKeyArrList)
            {
                if ((int)item[0] == msgId)
                {
                    HotKeyArrList.Remove(item);
                    break;
                }
            }
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary> 
    /// 注册快捷键
    /// </summary> 
    /// <param name="key">定义热键的内容 支持组合按键(Keys.Alt|Keys.S)<param>
    /// <param name="msgHandler">执行的委托事件</param>
    public bool RegHotKey(System.Windows.Forms.Keys key, CallbackFunc cbkFunc)
    {
        // Example: Keys.Control | Keys.Alt | Keys.O gives ID 0x6004F. The branches below then turn
        // it into modifiers Alt|Ctrl (0x03) and the bare key O.
        int msgId = (int)key;

        KeyModifiers modifier = KeyModifiers.None;
        if ((key & Keys.Alt) == Keys.Alt)
        {
            modifier |= KeyModifiers.Alt;
            key &= ~Keys.Alt;
        }
        if ((key & Keys.Control) == Keys.Control)
        {
            modifier |= KeyModifiers.Ctrl;
            key &= ~Keys.Control;
        }
        if ((key & Keys.Shift) == Keys.Shift)
        {
            modifier |= KeyModifiers.Shift;
            key &= ~Keys.Shift;
        }
        // The Windows keys are key codes rather than modifier bits, so they are compared against
        // the KeyCode part and turned into the WindowsKey modifier.
        if ((key & Keys.KeyCode) == Keys.LWin)
        {
            modifier |= KeyModifiers.WindowsKey;
            key &= ~Keys.LWin;
        }
        if ((key & Keys.KeyCode) == Keys.RWin)
        {
            modifier |= KeyModifiers.WindowsKey;
            key &= ~Keys.RWin;
        }

        // 核心功能在于其他的RegHotKey函数
        return RegHotKey(msgId, modifier, key, cbkFunc);
    }


    /// <summary> 
    /// 注册快捷键 
    /// </summary> 
    /// <param name="msgId">要取消热键的ID（不能与其它ID重复）</param>  
    /// <param name="Modifiers">你要附加的一个或多个修改控制键(ALT,CTRL;SHIFT;WINDOWS?)</param>  
    /// <param name="key">定义热键的内容</param>   
    /// <param name="msgHandler">执行的委托事件</param>
    public bool RegHotKey(int msgId, KeyModifiers Modifiers, Keys key, CallbackFunc cbkFunc)
    {
        // A window handle must exist before RegisterHotKey can bind the hotkey to it.
        AssignHandle();
        // The callback is stored only if registration succeeds, so a failed registration leaves
        // the list unchanged.
        if (RegisterHotKey(this.Handle, msgId, Modifiers, key))
        {
            System.Collections.ArrayList item = new System.Collections.ArrayList();
            item.Add(msgId);
            item.Add(cbkFunc);
            HotKeyArrList.Add(item);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary> 
    /// 响应相应的快捷键消息 
    /// </summary> 
    /// <param name="e">消息参数</param> 
    protected override void WndProc(ref Message m)
    {
        int msg = m.Msg;
        const int WM_HOTKEY = 0x0312;
        // 传入的窗体消息类型 
        if (msg == WM_HOTKEY)
        {
            int msgId = m.WParam.ToInt32();// 获取消息ID 
            // For WM_HOTKEY, wParam is the registered ID and the low word of lParam holds the
            // modifier flags.
            int ProcMsg = m.LParam.ToInt32() & 0xFFFF;  // 获取消息内容 

            foreach (System.Collections.ArrayList item in HotKeyArrList)
            {
                if ((int)item[0] == msgId)
                {
                    // In non-continuous mode, after a trigger, a message whose low word is KeyUp
                    // re-arms the hotkey without running the callback. Any other message for that
                    // ID is dropped.
                    if (!HotKeyContinuelyPlayMode && !IsKeyUp)
                    {
                        if (ProcMsg != (int)KeyModifiers.KeyUp) break;

                        IsKeyUp = true;
                        return;
                    }
                    IsKeyUp = false;
                    ((CallbackFunc)item[1]).Invoke();
                    break;
                }
            }
        }
        else
        {
            //If not WM_HOTKEY,we will deliver the messages to less class. 
            base.WndProc(ref m);
        }
    }

    /// <summary> 
    /// 热键修饰键枚举 
    /// </summary> 
    [Flags]
    public enum KeyModifiers
    {
        /// <summary>
        /// The first four values match the Win32 MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN flags
        /// that RegisterHotKey expects.
        /// </summary>
        None = 0x00,    //没有定义
        Alt = 0x01,     //Alt键
        Ctrl = 0x02,    //Ctrl键
        Shift = 0x04,   //Shift键
        WindowsKey = 0x08,  //Windows徽标键
        KeyUp = 0x1000,             // 自己添加，为了仿真keyup事件
    }


    /// <summary> 
    /// 获取要监听消息的窗口句柄 
    /// </summary> 
    public void AssignHandle()
    {
        // Creates the invisible window once; later calls see a non-zero Handle and do nothing.
        if (this.Handle == IntPtr.Zero)
        {
            CreateParams cp = new CreateParams();
            cp.Caption = "HotKey";
            this.CreateHandle(cp);
        }
    }

}
