namespace ProvisionTool
{
    partial class ProvisionItem
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.labCaption = new System.Windows.Forms.Label();
            this.labStatus = new System.Windows.Forms.Label();
            this.tbInput = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // labCaption
            // 
            this.labCaption.AutoSize = true;
            this.labCaption.Font = new System.Drawing.Font("Microsoft YaHei UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labCaption.Location = new System.Drawing.Point(10, 17);
            this.labCaption.Name = "labCaption";
            this.labCaption.Size = new System.Drawing.Size(54, 20);
            this.labCaption.TabIndex = 0;
            this.labCaption.Text = "label1";
            // 
            // labStatus
            // 
            this.labStatus.AutoSize = true;
            this.labStatus.Font = new System.Drawing.Font("Microsoft YaHei UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labStatus.Location = new System.Drawing.Point(311, 17);
            this.labStatus.Name = "labStatus";
            this.labStatus.Size = new System.Drawing.Size(54, 20);
            this.labStatus.TabIndex = 0;
            this.labStatus.Text = "label2";
            // 
            // tbInput
            // 
            this.tbInput.Enabled = false;
            this.tbInput.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.tbInput.Location = new System.Drawing.Point(78, 16);
            this.tbInput.Name = "tbInput";
            this.tbInput.Size = new System.Drawing.Size(217, 23);
            this.tbInput.TabIndex = 1;
            this.tbInput.Visible = false;
            // 
            // ProvisionItem
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tbInput);
            this.Controls.Add(this.labStatus);
            this.Controls.Add(this.labCaption);
            this.Name = "ProvisionItem";
            this.Size = new System.Drawing.Size(374, 52);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Label labCaption;
        private System.Windows.Forms.Label labStatus;
        public System.Windows.Forms.TextBox tbInput;
    }
}
