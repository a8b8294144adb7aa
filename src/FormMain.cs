/*
 * Writes a firmware file to a device over a serial port from a Windows Forms window. The user
 * picks a port, a model and a file, and the Open button checks the file with a model-specific
 * method that also records values the write needs later. Write starts backgroundWorker1, whose
 * DoWork runs EP_WriteProcess for model index 0 and NIS_WriteProcess otherwise. Each sends fixed
 * command frames, a boot image or the file's data in 256-byte pages, paced by Thread.Sleep, and
 * reports percent progress to the bar. Incoming bytes are appended to RxBuff by the DataReceived
 * handler, and InitBuff clears both buffers before most commands; RunWorkerCompleted reads
 * _WritingFail to show the result and re-enables the controls.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Threading;
using CylaTo.Utility;

namespace CylaTo
{
    public class FormMain : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonWrite;
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxHexFile;
        private System.Windows.Forms.Button buttonFileOpen;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.ComboBox comboBoxComPort;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Label labelMessage;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox comboBoxModel;
        private System.Windows.Forms.ComboBox comboBoxWriteMode;

        /// <summary>
        /// _fi and _bootRom both refer to flash.dat, opened in the constructor and held open until
        /// the form closes; EP_WriteProcess rewinds _bootRom and copies _fi.Length bytes from it.
        /// </summary>
        private FileInfo _fi;
        private BinaryReader _bootRom;
        /// <summary>
        /// RxBuff collects incoming bytes at offset _RxCount; TxBuff is the scratch frame for
        /// outgoing commands, so every frame built in it, the boot image included, must fit its
        /// 1024 bytes.
        /// </summary>
        private byte[] RxBuff = new byte[1024];
        private byte[] TxBuff = new byte[1024];
        /// <summary>
        /// Filled by EP_CheckHexFile from the file's second line and sent as the first frame in
        /// write modes 0 and 2.
        /// </summary>
        private byte[] _modelCheckCode = new byte[5];
        /// <summary>
        /// _RxCount is the next free index in RxBuff; _Address is the base device address read by
        /// the file check methods and used by EP_WriteProcess for block addresses.
        /// </summary>
        private int _RxCount, _Address;
        /// <summary>
        /// Offset added to _Address, growing by 256 for each block in EP_WriteProcess.
        /// </summary>
        private int _AddressCount;
        /// <summary>
        /// Image indexed by device address for the NIS path; NIS_WriteProcess replaces the initial
        /// 147456 (0x24000) bytes with an array of lastAdd + 1 bytes.
        /// </summary>
        private byte[] DataBuffer = new byte[147456];
        /// <summary>
        /// Pauses in milliseconds passed to Thread.Sleep: eraseTime after each five-byte 0x20
        /// frame, dataTime after each 257-byte page, idcheckTime after the 13-byte 0xF5 frame, and
        /// commandTime after most short commands.
        /// </summary>
        private readonly int eraseTime = 500;
        private readonly int dataTime = 200;
        private readonly int idcheckTime = 50;
        private readonly int commandTime = 20;
        /// <summary>
        /// memCount counts NIS_Command_SetAddr calls and LineCount the .mot file's lines; with
        /// TotalBlockNum they drive NIS progress.
        /// </summary>
        private int memCount, LineCount;
        /// <summary>
        /// _BlockNum is the current 256-byte block in EP_WriteProcess; TotalBlockNum is LineCount /
        /// 8, the NIS progress denominator.
        /// </summary>
        private int _BlockNum, TotalBlockNum;
        /// <summary>
        /// checkAdd is the last byte of the page where the first NIS region ends; lastAdd is the
        /// last byte of the page holding the file's end address.
        /// </summary>
        private int checkAdd, lastAdd;
        private string _filename = string.Empty;
        /// <summary>
        /// Set by DoWork when a write method returns false and cleared by the write methods once
        /// the file is loaded; RunWorkerCompleted reads it.
        /// </summary>
        private bool _WritingFail = false;

        /// <summary>
        /// Disposes the designer container, which owns serialPort1 because the port was created
        /// with this.components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls, lays them out and wires their events; serialPort1 starts at 19200
        /// baud with RTS on, and the worker is set to report progress.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.buttonWrite = new System.Windows.Forms.Button();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxHexFile = new System.Windows.Forms.TextBox();
            this.buttonFileOpen = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelStatus = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel();
            this.labelMessage = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.panel2 = new System.Windows.Forms.Panel();
            this.comboBoxComPort = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label3 = new System.Windows.Forms.Label();
            this.comboBoxModel = new System.Windows.Forms.ComboBox();
            this.comboBoxWriteMode = new System.Windows.Forms.ComboBox();
            this.panel1.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonWrite
            // 
            this.buttonWrite.Enabled = false;
            this.buttonWrite.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.buttonWrite.Location = new System.Drawing.Point(323, 174);
            this.buttonWrite.Name = "buttonWrite";
            this.buttonWrite.Size = new System.Drawing.Size(122, 36);
            this.buttonWrite.TabIndex = 3;
            this.buttonWrite.Text = "Write";
            this.buttonWrite.UseVisualStyleBackColor = true;
            this.buttonWrite.Click += new System.EventHandler(this.buttonWrite_Click);
            // 
            // serialPort1
            // 
            this.serialPort1.BaudRate = 19200;
            this.serialPort1.PortName = "COM5";
            this.serialPort1.RtsEnable = true;
            this.serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.label1.Location = new System.Drawing.Point(10, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(51, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "Hex File";
            // 
            // textBoxHexFile
            // 
            this.textBoxHexFile.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxHexFile.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.textBoxHexFile.Location = new System.Drawing.Point(67, 14);
            this.textBoxHexFile.Name = "textBoxHexFile";
            this.textBoxHexFile.ReadOnly = true;
            this.textBoxHexFile.Size = new System.Drawing.Size(271, 21);
            this.textBoxHexFile.TabIndex = 3;
            this.textBoxHexFile.TabStop = false;
            this.textBoxHexFile.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // buttonFileOpen
            // 
            this.buttonFileOpen.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.buttonFileOpen.Location = new System.Drawing.Point(344, 13);
            this.buttonFileOpen.Name = "buttonFileOpen";
            this.buttonFileOpen.Size = new System.Drawing.Size(75, 22);
            this.buttonFileOpen.TabIndex = 2;
            this.buttonFileOpen.Text = "Open";
            this.buttonFileOpen.UseVisualStyleBackColor = true;
            this.buttonFileOpen.Click += new System.EventHandler(this.buttonFileOpen_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.Control;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Controls.Add(this.panel3);
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Controls.Add(this.panel2);
            this.panel1.Location = new System.Drawing.Point(12, 48);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(432, 116);
            this.panel1.TabIndex = 5;
            // 
            // labelStatus
            // 
            this.labelStatus.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelStatus.Location = new System.Drawing.Point(0, 67);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(430, 20);
            this.labelStatus.TabIndex = 9;
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.labelMessage);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel3.Location = new System.Drawing.Point(0, 44);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(430, 23);
            this.panel3.TabIndex = 8;
            // 
            // labelMessage
            // 
            this.labelMessage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelMessage.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.labelMessage.Location = new System.Drawing.Point(0, 0);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(430, 23);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 88);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(407, 12);
            this.progressBar1.TabIndex = 5;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.textBoxHexFile);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.buttonFileOpen);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(430, 44);
            this.panel2.TabIndex = 7;
            // 
            // comboBoxComPort
            // 
            this.comboBoxComPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxComPort.FormattingEnabled = true;
            this.comboBoxComPort.Location = new System.Drawing.Point(322, 14);
            this.comboBoxComPort.Name = "comboBoxComPort";
            this.comboBoxComPort.Size = new System.Drawing.Size(121, 20);
            this.comboBoxComPort.TabIndex = 1;
            this.comboBoxComPort.SelectedIndexChanged += new System.EventHandler(this.comboBoxComPort_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(246, 14);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 20);
            this.label2.TabIndex = 7;
            this.label2.Text = "COM Port";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(12, 171);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(156, 39);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(10, 15);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(45, 20);
            this.label3.TabIndex = 7;
            this.label3.Text = "Model";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // comboBoxModel
            // 
            this.comboBoxModel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxModel.FormattingEnabled = true;
            this.comboBoxModel.Location = new System.Drawing.Point(61, 15);
            this.comboBoxModel.Name = "comboBoxModel";
            this.comboBoxModel.Size = new System.Drawing.Size(132, 20);
            this.comboBoxModel.TabIndex = 10;
            this.comboBoxModel.SelectedIndexChanged += new System.EventHandler(this.comboBoxModel_SelectedIndexChanged);
            // 
            // comboBoxWriteMode
            // 
            this.comboBoxWriteMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxWriteMode.FormattingEnabled = true;
            this.comboBoxWriteMode.Location = new System.Drawing.Point(185, 183);
            this.comboBoxWriteMode.Name = "comboBoxWriteMode";
            this.comboBoxWriteMode.Size = new System.Drawing.Size(121, 20);
            this.comboBoxWriteMode.TabIndex = 11;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(458, 222);
            this.Controls.Add(this.comboBoxWriteMode);
            this.Controls.Add(this.comboBoxModel);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboBoxComPort);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.buttonWrite);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Flash Writer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyDown);
            this.panel1.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Builds the form, fills the model and write-mode lists, sets up serialPort1, opens
        /// flash.dat and restores the last saved port.
        /// </summary>
        public FormMain()
        {
            CheckForIllegalCrossThreadCalls = false;
            RxBuff.Initialize();
            InitializeComponent();
            comboBoxModel.Items.Add("PT-Series");
            comboBoxModel.Items.Add("NT-Series");
            comboBoxWriteMode.Items.Add("Basic Write");
            comboBoxWriteMode.Items.Add("Emergency Write");
            comboBoxWriteMode.Items.Add("Multi Write");
            // Selecting index 1 fires comboBoxModel_SelectedIndexChanged, which rebuilds
            // comboBoxWriteMode to a single item, so the three items just added do not survive;
            // the next line selects that single item.
            comboBoxModel.SelectedIndex = 1;
            comboBoxWriteMode.SelectedIndex = 0;
            // A threshold of 1 raises DataReceived as soon as any byte arrives; -1 is
            // SerialPort.InfiniteTimeout, so reads and writes block without limit.
            serialPort1.ReceivedBytesThreshold = 1;
            serialPort1.ReadTimeout = -1;
            serialPort1.WriteTimeout = -1;
            // flash.dat is opened relative to the working directory; if it can't be opened,
            // OpenRead throws and the form is never constructed.
            _fi = new FileInfo("flash.dat");
            _bootRom = new BinaryReader(_fi.OpenRead());
            comboBoxComPort.Sorted = true;
            // The list is sorted, so ports appear in name order whatever order GetPortNames
            // returns them in.
            foreach (string s in SerialPort.GetPortNames())
            {
                comboBoxComPort.Items.Add(s);
            }
            // IndexOf gives -1 when the saved name is not among the current ports, which leaves no
            // port selected; buttonWrite_Click then asks for one.
            comboBoxComPort.SelectedIndex = comboBoxComPort.Items.IndexOf(RegUtil.Read("ComPort"));
        }

        /// <summary>
        /// Parses the .mot S-record file into DataBuffer as two regions, sends a fixed series of
        /// command frames at 9600 baud with timed pauses, then streams the regions page by page
        /// through NIS_Command_SendData; returns false only when reading or parsing the file fails.
        /// </summary>
        private bool NIS_WriteProcess()
        {
            string line1, line2;
            int discarded = 0;
            MemoryStream ms1, ms2;
            StreamReader sr1, sr2;

            try
            {
                // The whole file is read once and copied into two memory streams so two readers
                // can walk it independently.
                FileStream fs = new FileStream(_filename, FileMode.Open, FileAccess.Read);
                ms1 = new MemoryStream();
                ms2 = new MemoryStream();

                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, (int)fs.Length);
                fs.Close();

                ms1.Write(bytes, 0, bytes.Length);
                ms1.Seek(0, SeekOrigin.Begin);

                ms2.Write(bytes, 0, bytes.Length);
                ms2.Seek(0, SeekOrigin.Begin);

                // sr2 is kept one line ahead of sr1, so at each step line2 is the record that
                // follows line1 and supplies the next address.
                sr1 = new StreamReader(ms1);
                sr2 = new StreamReader(ms2);

                backgroundWorker1.ReportProgress(0);

                sr1.DiscardBufferedData();
                sr1.BaseStream.Seek(0, SeekOrigin.Begin);
                sr1.BaseStream.Position = 0;

                sr2.DiscardBufferedData();
                sr2.BaseStream.Seek(0, SeekOrigin.Begin);
                sr2.BaseStream.Position = 0;

                // Both readers skip the first line; sr2 skips one more to get its one-line lead.
                sr1.ReadLine();
                sr2.ReadLine();
                sr2.ReadLine();

                line1 = sr1.ReadLine();
                line2 = sr2.ReadLine();

                byte[] value;

                // Characters 4 to 9 of each record are a three-byte address; removing the first 10
                // characters leaves the data text, whose last character is dropped before
                // decoding.
                value = HexEncoding.GetBytes(line1.Substring(4, 6), out discarded);
                line1 = line1.Remove(0, 10);
                byte[] tmpBuff = HexEncoding.GetBytes(line1.Substring(0, line1.Length - 1), out discarded);

                // Address is where this record's data ends: start address plus the decoded byte
                // count.
                int Address = (value[0] * 65536 + value[1] * 256 + value[2]) + tmpBuff.Length;

                // Walks until sr2 reaches the S8 line, so Address ends as the end of the last
                // record before it.
                while (line2.Substring(0, 2) != "S8")
                {
                    line1 = sr1.ReadLine();
                    line2 = sr2.ReadLine();

                    value = HexEncoding.GetBytes(line1.Substring(4, 6), out discarded);
                    line1 = line1.Remove(0, 10);

                    tmpBuff = HexEncoding.GetBytes(line1.Substring(0, line1.Length - 1), out discarded);

                    Address = (value[0] * 65536 + value[1] * 256 + value[2]) + tmpBuff.Length;
                }
                // Rounds up to the last byte of that 256-byte page; e.g. Address 0x1A345 gives
                // 0x1A300 + 0xFF = 0x1A3FF.
                lastAdd = (Address & 0xFFF00) + 0xFF;

                // Rewinds both readers for the second pass; DiscardBufferedData drops text
                // StreamReader has already buffered from the old position.
                sr1.DiscardBufferedData();
                sr1.BaseStream.Seek(0, SeekOrigin.Begin);
                sr1.BaseStream.Position = 0;

                sr2.DiscardBufferedData();
                sr2.BaseStream.Seek(0, SeekOrigin.Begin);
                sr2.BaseStream.Position = 0;

                InitBuff();
                _RxCount = 0;
                _WritingFail = false;

                // Sized so that every page up to lastAdd can be copied out as a whole 256 bytes.
                DataBuffer = new byte[lastAdd + 1];

                sr1.ReadLine();
                sr2.ReadLine();
                sr2.ReadLine();

                // nextPage is the middle byte of the next record's address; copying starts at
                // 0x4000 and stops after the record whose successor has middle byte 0xFE.
                int nextPage = 0;
                int iEnd = 0x4000;
                while (nextPage != 0xFE)
                {
                    line1 = sr1.ReadLine();
                    line2 = sr2.ReadLine();
                    value = HexEncoding.GetBytes(line1.Substring(4, 6), out discarded);

                    byte[] value2;
                    value2 = HexEncoding.GetBytes(line2.Substring(4, 6), out discarded);

                    line1 = line1.Remove(0, 10);

                    tmpBuff = HexEncoding.GetBytes(line1.Substring(0, line1.Length - 1), out discarded);

                    nextPage = value2[1];

                    int nextAdd = (value2[0] * 65536 + value2[1] * 256 + value2[2]);
                    int endAdd = (value[0] * 65536 + value[1] * 256 + value[2] + tmpBuff.Length);
                    // When the next record lies in a 0x??FE?? page, checkAdd becomes the last byte
                    // of the page holding this record's end, e.g. endAdd 0x8A40 gives 0x8AFF.
                    // NIS_Command_SendData sends the first region up to that page.
                    if ((nextAdd & 0xFF00) == 0xFE00)
                    {
                        checkAdd = (endAdd & 0xFF00) + 0xFF;
                    }

                    // In this region records are laid down back to back from iEnd, not at their
                    // own addresses; when the next record does not start where this one ends, one
                    // 0xFF is appended after the data.
                    if (endAdd == nextAdd)
                    {
                        for (int i = 0; i < tmpBuff.Length; i++)
                        {
                            DataBuffer[iEnd++] = tmpBuff[i];
                        }
                    }
                    else
                    {
                        for (int i = 0; i < tmpBuff.Length; i++)
                        {
                            DataBuffer[iEnd++] = tmpBuff[i];
                        }
                        DataBuffer[iEnd++] = 0xFF;
                    }
                }

                // Fills the rest of the first region with 0xFF so the second region starts exactly
                // at 0xFE00.
                while (iEnd < 0xFE00)
                {
                    DataBuffer[iEnd++] = 0xFF;
                }

                // In the second region each record lands at its own address, with 0xFF filling any
                // gap before it; the loop ends when sr2 runs out, leaving the file's last line
                // unparsed.
                while (true)
                {
                    line1 = sr1.ReadLine();
                    line2 = sr2.ReadLine();

                    if (line2 == null)
                        break;

                    value = HexEncoding.GetBytes(line1.Substring(4, 6), out discarded);

                    byte[] value2 = HexEncoding.GetBytes(line2.Substring(4, 6), out discarded);

                    line1 = line1.Remove(0, 10);

                    tmpBuff = HexEncoding.GetBytes(line1.Substring(0, line1.Length - 1), out discarded);

                    nextPage = value2[1];

                    int nextAdd = (value2[0] * 65536 + value2[1] * 256 + value2[2]);
                    int endAdd = (value[0] * 65536 + value[1] * 256 + value[2] + tmpBuff.Length);

                    int addr = (value[0] * 65536 + value[1] * 256 + value[2]);
                    while (addr > iEnd)
                    {
                        DataBuffer[iEnd++] = 0xFF;
                    }

                    if (endAdd == nextAdd)
                    {
                        for (int i = 0; i < tmpBuff.Length; i++)
                        {
                            DataBuffer[iEnd++] = tmpBuff[i];
                        }
                    }
                    else
                    {
                        for (int i = 0; i < tmpBuff.Length; i++)
                        {
                            DataBuffer[iEnd++] = tmpBuff[i];
                        }
                        DataBuffer[iEnd++] = 0xFF;
                    }
                }

                // Pads with 0xFF up to the end of the buffer, so the final page sent is fully
                // defined.
                while (true)
                {
                    if (iEnd >= DataBuffer.Length)
                        break;
                    DataBuffer[iEnd++] = 0xFF;
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error shows its message and returns false, which DoWork
                // reports as a failed write.
                MessageBox.Show(ex.Message);
                return false;
            }

            bool success = true;

            backgroundWorker1.ReportProgress(1);

            if (success)
            {
                // The port is closed before reconfiguring, since baud and other settings are
                // applied on Open; this path runs at 9600 baud.
                if (serialPort1.IsOpen) serialPort1.Close();

                serialPort1.ReceivedBytesThreshold = 1;
                serialPort1.ReadTimeout = -1;
                serialPort1.WriteTimeout = -1;
                serialPort1.RtsEnable = true;
                serialPort1.BaudRate = 9600;
                serialPort1.Open();

                InitBuff();
                // Seventeen zero bytes go out one at a time with commandTime gaps, then 0xB0, then
                // 0xB0 again as its own frame.
                for (int i = 0; i < 17; i++)
                {
                    TxBuff[i] = 0x00;
                    serialPort1.Write(TxBuff, i, 1);
                    Thread.Sleep(commandTime);
                }
                TxBuff[17] = 0xB0;
                serialPort1.Write(TxBuff, 17, 1);
                Thread.Sleep(commandTime);

                InitBuff();
                TxBuff[0] = 0xB0;
                serialPort1.Write(TxBuff, 0, 1);
                Thread.Sleep(commandTime);
            }

            backgroundWorker1.ReportProgress(2);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x50;
                TxBuff[1] = 0x70;
                serialPort1.Write(TxBuff, 0, 2);
                Thread.Sleep(commandTime);
            }

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x70;
                serialPort1.Write(TxBuff, 0, 1);
                Thread.Sleep(commandTime);
            }

            backgroundWorker1.ReportProgress(3);

            if (success)
            {
                // A 13-byte frame followed by the longer idcheckTime pause.
                InitBuff();
                TxBuff[0] = 0xF5;
                TxBuff[1] = 0xDF;
                TxBuff[2] = 0xFF;
                TxBuff[3] = 0x00;
                TxBuff[4] = 0x07;
                TxBuff[5] = 0xFF;
                TxBuff[6] = 0xFF;
                TxBuff[7] = 0xFF;
                TxBuff[8] = 0xFF;
                TxBuff[9] = 0xFF;
                TxBuff[10] = 0xFF;
                TxBuff[11] = 0xFF;
                TxBuff[12] = 0x70;
                serialPort1.Write(TxBuff, 0, 13);
                Thread.Sleep(idcheckTime);
            }

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x75;
                TxBuff[1] = 0x70;
                serialPort1.Write(TxBuff, 0, 2);
                Thread.Sleep(commandTime);
            }

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x70;
                serialPort1.Write(TxBuff, 0, 1);
                Thread.Sleep(commandTime);
            }

            backgroundWorker1.ReportProgress(4);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x26;
                TxBuff[1] = 0xD0;
                TxBuff[2] = 0x70;
                serialPort1.Write(TxBuff, 0, 3);
                // Waits a fixed 220 ms instead of commandTime after this three-byte frame.
                Thread.Sleep(220);
            }

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x50;
                TxBuff[1] = 0x70;
                serialPort1.Write(TxBuff, 0, 2);
                Thread.Sleep(commandTime);
            }

            backgroundWorker1.ReportProgress(5);

            // Seven five-byte frames starting 0x20 follow, differing only in their second and
            // third bytes, each followed by eraseTime, so this stage takes about 3.5 s.
            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x20;
                TxBuff[1] = 0xBF;
                TxBuff[2] = 0x00;
                TxBuff[3] = 0xD0;
                TxBuff[4] = 0x70;
                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(eraseTime);
            }

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x20;
                TxBuff[1] = 0xdF;
                TxBuff[2] = 0x00;
                TxBuff[3] = 0xD0;
                TxBuff[4] = 0x70;
                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(eraseTime);
            }

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x20;
                TxBuff[1] = 0xFF;
                TxBuff[2] = 0x00;
                TxBuff[3] = 0xD0;
                TxBuff[4] = 0x70;
                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(eraseTime);
            }

            backgroundWorker1.ReportProgress(6);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x20;
                TxBuff[1] = 0x1F;
                TxBuff[2] = 0x01;
                TxBuff[3] = 0xD0;
                TxBuff[4] = 0x70;
                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(eraseTime);
            }
            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x20;
                TxBuff[1] = 0x3f;
                TxBuff[2] = 0x01;
                TxBuff[3] = 0xD0;
                TxBuff[4] = 0x70;
                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(eraseTime);
            }
            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x20;
                TxBuff[1] = 0xBF;
                TxBuff[2] = 0x01;
                TxBuff[3] = 0xD0;
                TxBuff[4] = 0x70;
                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(eraseTime);
            }
            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x20;
                TxBuff[1] = 0x3f;
                TxBuff[2] = 0x02;
                TxBuff[3] = 0xD0;
                TxBuff[4] = 0x70;
                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(eraseTime);
            }

            backgroundWorker1.ReportProgress(7);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x70;
                serialPort1.Write(TxBuff, 0, 1);
                Thread.Sleep(5);
            }

            backgroundWorker1.ReportProgress(8);

            // Rewinds sr1 to count lines for progress; the parse passes above left it at the end.
            sr1.DiscardBufferedData();
            sr1.BaseStream.Seek(0, SeekOrigin.Begin);
            sr1.BaseStream.Position = 0;

            sr2.DiscardBufferedData();
            sr2.BaseStream.Seek(0, SeekOrigin.Begin);
            sr2.BaseStream.Position = 0;

            // LineCount ends equal to the total number of lines: for a three-line file the loop
            // reads two lines and then null, counting three.
            line1 = sr1.ReadLine();
            LineCount = 0;
            while (line1 != null)
            {
                line1 = sr1.ReadLine();
                LineCount++;
            }

            // Progress denominator only; e.g. 800 lines give 100.
            TotalBlockNum = LineCount / 8;

            // Needs DataBuffer, checkAdd and lastAdd from the parse above, and the port opened
            // above.
            NIS_Command_SendData();

            backgroundWorker1.ReportProgress(100);

            // Reset so the next write's progress starts again from 8 percent.
            memCount = 0;

            sr1.Close();
            sr2.Close();
            ms1.Close();
            ms2.Close();

            if (serialPort1.IsOpen) serialPort1.Close();

            return true;
        }

        /// <summary>
        /// Sends DataBuffer as 256-byte pages in two regions, 0x4000 up to checkAdd's page and
        /// 0xFE00 up to lastAdd's page; each page is preceded by NIS_Command_SetAddr and followed
        /// by a dataTime pause.
        /// </summary>
        private void NIS_Command_SendData()
        {
            // A page frame is 256 data bytes plus one trailing 0x70 byte.
            byte[] DataBuff = new byte[257];
            byte[] EndByte = new byte[1];
            int addr = 0x4000;

            NIS_Command_SetAddr(addr);
            while (true)
            {
                // Pages run while addr is at or below checkAdd's page base; e.g. checkAdd 0x8AFF
                // sends pages 0x4000 to 0x8A00, which is 75 pages.
                if (addr <= (checkAdd & 0xFF00))
                {
                    EndByte[0] = 0x70;
                    Buffer.BlockCopy(DataBuffer, addr, DataBuff, 0, 256);
                    Buffer.BlockCopy(EndByte, 0, DataBuff, 256, 1);

                    serialPort1.Write(DataBuff, 0, DataBuff.Length);

                    Thread.Sleep(dataTime);

                    // The address for the next page is sent only after the break test, so no
                    // address frame follows the last page of a region.
                    addr += 0x100;
                    if (addr > (checkAdd & 0xFF00))
                        break;

                    NIS_Command_SetAddr(addr);
                }
            }

            // lastAdd & 0xFFF00 keeps 20 address bits; e.g. lastAdd 0x1A3FF ends on page 0x1A300,
            // which gives 166 pages from 0xFE00.
            addr = 0xFE00;
            NIS_Command_SetAddr(addr);
            while (true)
            {
                if (addr <= (lastAdd & 0xFFF00))
                {
                    EndByte[0] = 0x70;
                    Buffer.BlockCopy(DataBuffer, addr, DataBuff, 0, 256);
                    Buffer.BlockCopy(EndByte, 0, DataBuff, 256, 1);

                    serialPort1.Write(DataBuff, 0, DataBuff.Length);

                    Thread.Sleep(dataTime);

                    addr += 0x100;
                    if (addr > (lastAdd & 0xFFF00))
                        break;

                    NIS_Command_SetAddr(addr);
                }
            }

        }

        /// <summary>
        /// Reports progress, then sends 0x41 followed by two address bytes.
        /// </summary>
        private void NIS_Command_SetAddr(int addr)
        {
            // Progress runs from 8 percent up; e.g. memCount 25 of TotalBlockNum 50 gives 8 + 46 =
            // 54.
            backgroundWorker1.ReportProgress(8 + Convert.ToInt32(((float)memCount++ / TotalBlockNum) * 92));

            InitBuff();

            // Addresses above 0xFFFF are raised by 1, and above 0x1FFFF by 2, before the high bits
            // are dropped; e.g. 0x10300 becomes 0x10301 and is sent as 0x03, 0x01.
            if (addr > 0xFFFF)
            {
                if (addr > 0x1FFFF)
                    addr += 2;
                else
                    addr++;
            }

            // Only bits 0 to 15 are sent; bits above them are masked off.
            TxBuff[0] = 0x41;
            TxBuff[1] = Convert.ToByte((addr & 0xFF00) >> 8);
            TxBuff[2] = Convert.ToByte(addr & 0x00FF);

            serialPort1.Write(TxBuff, 0, 3);
        }

        /// <summary>
        /// Loads the .mhx file into memory, runs an optional frame exchange chosen by write mode,
        /// sends a command series and the flash.dat boot image at 9600 baud, erases and
        /// blank-checks, then writes each 256-byte block that EP_CheckNeedBlockData selects.
        /// </summary>
        private bool EP_WriteProcess()
        {
            bool success = false;

            string line;
            MemoryStream ms;
            StreamReader sr;

            try
            {
                FileStream fs = new FileStream(_filename, FileMode.Open, FileAccess.Read);
                ms = new MemoryStream();
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, (int)fs.Length);

                fs.Close();

                ms.Write(bytes, 0, bytes.Length);
                ms.Seek(0, SeekOrigin.Begin);

                sr = new StreamReader(ms);

                backgroundWorker1.ReportProgress(0);

                sr.DiscardBufferedData();
                sr.BaseStream.Seek(0, SeekOrigin.Begin);
                sr.BaseStream.Position = 0;

                // _bootRom stays open between writes, and ReadByte below moves its position, so it
                // is rewound for each run.
                _bootRom.BaseStream.Seek(0, SeekOrigin.Begin);
                _bootRom.BaseStream.Position = 0;

                InitBuff();
                _AddressCount = 0;
                _RxCount = 0;
                _BlockNum = 0;
                _WritingFail = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }


            // Write mode 0 sends the five-byte model code at 19200 baud and requires one of two
            // reply shapes after a one-second wait.
            if (comboBoxWriteMode.SelectedIndex == 0)
            {
                TxBuff[0] = _modelCheckCode[0];
                TxBuff[1] = _modelCheckCode[1];
                TxBuff[2] = _modelCheckCode[2];
                TxBuff[3] = _modelCheckCode[3];
                TxBuff[4] = _modelCheckCode[4];

                if (serialPort1.IsOpen) serialPort1.Close();
                try
                {
                    serialPort1.ReceivedBytesThreshold = 1;
                    serialPort1.ReadTimeout = -1;
                    serialPort1.WriteTimeout = -1;
                    serialPort1.RtsEnable = true;
                    serialPort1.BaudRate = 19200;
                    serialPort1.Open();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return false;
                }

                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(1000);

                // Passes if the reply starts 0x78, 0x40, or if RxBuff starts with the first two
                // code bytes and holds 0x78, 0x40 at indexes 5 and 6, the places those bytes take
                // after all five sent bytes.
                if (RxBuff[0] == 0x78 & RxBuff[1] == 0x40)
                {
                    success = true;
                }
                else if (RxBuff[0] == _modelCheckCode[0] & RxBuff[1] == _modelCheckCode[1] & RxBuff[5] == 0x78 & RxBuff[6] == 0x40)
                {
                    success = true;
                }
                else
                {
                    return false;
                }
            }
            else if (comboBoxWriteMode.SelectedIndex == 2)
            {
                TxBuff[0] = _modelCheckCode[0];
                TxBuff[1] = _modelCheckCode[1];
                TxBuff[2] = _modelCheckCode[2];
                TxBuff[3] = _modelCheckCode[3];
                TxBuff[4] = _modelCheckCode[4];

                if (serialPort1.IsOpen) serialPort1.Close();
                try
                {
                    serialPort1.ReceivedBytesThreshold = 1;
                    serialPort1.ReadTimeout = -1;
                    serialPort1.WriteTimeout = -1;
                    serialPort1.RtsEnable = true;
                    serialPort1.BaudRate = 19200;
                    serialPort1.Open();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return false;
                }

                serialPort1.Write(TxBuff, 0, 5);
                Thread.Sleep(1000);

                success = true;
            }
            else
            {
                // Write mode 1 skips the exchange entirely.
                success = true;
            }

            backgroundWorker1.ReportProgress(5);

            if (success)
            {
                // Reopens at 9600 baud for the rest of the write.
                if (serialPort1.IsOpen) serialPort1.Close();

                serialPort1.ReceivedBytesThreshold = 1;
                serialPort1.ReadTimeout = -1;
                serialPort1.WriteTimeout = -1;
                serialPort1.RtsEnable = true;
                serialPort1.BaudRate = 9600;
                serialPort1.Open();

                InitBuff();
                TxBuff[0] = 0x55;
                TxBuff[1] = 0x55;
                TxBuff[2] = 0x55;
                TxBuff[3] = 0x55;

                // Waits two seconds, then sends 0x55 four times, 50 ms apart.
                Thread.Sleep(2000);

                serialPort1.Write(TxBuff, 0, 1);
                Thread.Sleep(50);
                serialPort1.Write(TxBuff, 1, 1);
                Thread.Sleep(50);
                serialPort1.Write(TxBuff, 2, 1);
                Thread.Sleep(50);
                serialPort1.Write(TxBuff, 3, 1);

                success = CheckRx(1000, new Byte[] { 0x55 });
            }

            backgroundWorker1.ReportProgress(7);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x18;
                RxBuff[0] = 0x00;
                serialPort1.Write(TxBuff, 0, 1);
                success = CheckRx(200, new Byte[] { 0x11 });
            }

            backgroundWorker1.ReportProgress(8);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x00;
                TxBuff[1] = 0x00;
                TxBuff[2] = 0xA0;
                TxBuff[3] = 0x03;
                TxBuff[4] = 0x08;
                serialPort1.Write(TxBuff, 0, 5);

                Thread.Sleep(300);

                // Copies flash.dat byte by byte into TxBuff, so the file must not exceed TxBuff's
                // 1024 bytes; byte 3 is then overwritten with 0x04 before sending.
                for (int i = 0; i < _fi.Length; i++) TxBuff[i] = _bootRom.ReadByte();
                TxBuff[3] = 0x04;
                serialPort1.Write(TxBuff, 0, (int)_fi.Length);

                InitBuff();
                TxBuff[0] = 0x0A;
                serialPort1.Write(TxBuff, 0, 1);
                success = CheckRx(1000, new Byte[] { 0x01 });
            }

            backgroundWorker1.ReportProgress(10);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x18;
                serialPort1.Write(TxBuff, 0, 1);
                success = CheckRx(200, new Byte[] { 0x11 });
            }

            backgroundWorker1.ReportProgress(11);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0x40;
                TxBuff[1] = 0x00;
                TxBuff[2] = 0x00;
                TxBuff[3] = 0x00;
                TxBuff[4] = 0x00;
                serialPort1.Write(TxBuff, 0, 5);
                success = CheckRx(500, new Byte[] { 0x31 });
            }

            backgroundWorker1.ReportProgress(12);

            if (success)
            {
                InitBuff();
                TxBuff[0] = 0xE8;
                serialPort1.Write(TxBuff, 0, 1);
                success = CheckRx(200, new Byte[] { 0x31 });
            }

            backgroundWorker1.ReportProgress(13);

            // Either step returning false ends the write as failed.
            if (!EP_Command_Erase()) return false;

            if (!EP_Command_BlankCheck()) return false;

            backgroundWorker1.ReportProgress(14);

            // n ends equal to the file's total line count, as with LineCount in the NIS path.
            line = sr.ReadLine();
            var n = 0;
            while (line != null)
            {
                line = sr.ReadLine();
                n++;
            }

            // Each block is 16 lines of 16 bytes; e.g. 1030 lines give 64 blocks, and leftover
            // lines are ignored.
            var blockCount = n / 16;

            for (var s = 0; s < blockCount; s++)
            {
                // Both helpers read from the start of the text, so the reader is rewound before
                // each of them.
                sr.DiscardBufferedData();
                sr.BaseStream.Seek(0, SeekOrigin.Begin);
                sr.BaseStream.Position = 0;

                if (EP_CheckNeedBlockData(_BlockNum, sr))
                {
                    // The device address is _Address plus 256 per block. Convert.ToUInt16 throws
                    // above 0xFFFF, so _Address + 256 × blockCount must fit in 16 bits; e.g.
                    // _Address 0x8000 allows 128 blocks.
                    if (!EP_Command_SetAddr(Convert.ToUInt16(_Address + _AddressCount))) return false;

                    sr.DiscardBufferedData();
                    sr.BaseStream.Seek(0, SeekOrigin.Begin);
                    sr.BaseStream.Position = 0;

                    if (!EP_Command_SendData(_BlockNum, sr)) return false;
                }

                _AddressCount += 256;
                _BlockNum += 1;
                // Spreads 14 to 100 percent across the blocks; block 32 of 64 gives 14 + 43 = 57.
                backgroundWorker1.ReportProgress(14 + Convert.ToInt32(((float)_BlockNum / blockCount) * 86));
            }
            // Also sets 100 when the integer rounding above stops just short of it.
            backgroundWorker1.ReportProgress(100);

            sr.Close();
            ms.Close();

            if (serialPort1.IsOpen) serialPort1.Close();

            return true;
        }

        /// <summary>
        /// Rebuilds block blockNum from the text, appends its checksum high byte first, and sends
        /// the 258-byte frame.
        /// </summary>
        private bool EP_Command_SendData(int blockNum, TextReader textReader)
        {
            byte[] CheckSumData = new Byte[256];
            byte[] CheckSum = new Byte[2];

            byte[] DataBuff = new Byte[258];

            InitBuff();

            int discarded = 0;

            string line;
            // Skips the first line and all earlier blocks; e.g. block 3 skips 1 + 48 lines.
            textReader.ReadLine();

            for (int i = 0; i < blockNum * 16; i++)
            {
                line = textReader.ReadLine();
            }

            for (int m = 0; m < 16; m++)
            {
                line = textReader.ReadLine();

                // Characters 12 to 43 of each line are 32 hex digits, the line's 16 data bytes.
                byte[] value = HexEncoding.GetBytes(line.Substring(12, 32), out discarded);

                for (int n = 0; n < 16; n++)
                {
                    CheckSumData[m * 16 + n] = value[n];
                }
            }

            // Crc16.ComputeChecksum runs over all 256 bytes of the block.
            ushort sum = Crc16.ComputeChecksum(CheckSumData);

            CheckSum[0] = Convert.ToByte(sum >> 8);
            CheckSum[1] = Convert.ToByte(sum & 0xFF);

            Buffer.BlockCopy(CheckSumData, 0, DataBuff, 0, 256);
            Buffer.BlockCopy(CheckSum, 0, DataBuff, 256, 2);

            serialPort1.Write(DataBuff, 0, DataBuff.Length);

            return CheckRx(300, new Byte[] { 0x31 });
        }

        /// <summary>
        /// Parses the block as EP_Command_SendData does and returns false when its bytes match the
        /// tested sum and checksum, so the caller skips both address and data for that block.
        /// </summary>
        private bool EP_CheckNeedBlockData(int blockNum, TextReader textReader)
        {
            byte[] CheckSumData = new Byte[256];
            byte[] CheckSum = new Byte[2];

            uint byteSum = 0x00;

            InitBuff();

            int discarded = 0;

            string line;
            textReader.ReadLine();

            for (int i = 0; i < blockNum * 16; i++)
            {
                line = textReader.ReadLine();
            }

            for (int m = 0; m < 16; m++)
            {
                line = textReader.ReadLine();

                byte[] value = HexEncoding.GetBytes(line.Substring(12, 32), out discarded);

                for (int n = 0; n < 16; n++)
                {
                    CheckSumData[m * 16 + n] = value[n];
                    byteSum += value[n];
                }
            }

            ushort sum = Crc16.ComputeChecksum(CheckSumData);

            CheckSum[0] = Convert.ToByte(sum >> 8);
            CheckSum[1] = Convert.ToByte(sum & 0xFF);

            // A block whose bytes add up to 0xFF00, as 256 bytes of 0xFF do (256 × 0xFF), and
            // whose checksum bytes are 0x1A and 0xC7 is left out.
            if (byteSum == 0xFF00 & CheckSum[0] == 0x1A & CheckSum[1] == 0xC7)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Sends 0x08 with the address high byte first.
        /// </summary>
        private bool EP_Command_SetAddr(ushort addr)
        {
            InitBuff();
            TxBuff[0] = 0x08;
            TxBuff[1] = Convert.ToByte(addr >> 8);
            TxBuff[2] = Convert.ToByte(addr & 0xFF);
            serialPort1.Write(TxBuff, 0, 3);

            return CheckRx(100, new Byte[] { 0x30 });
        }

        /// <summary>
        /// Sends the three-byte frame 0x48 0x10 0x00 and waits one second.
        /// </summary>
        private bool EP_Command_BlankCheck()
        {
            InitBuff();
            TxBuff[0] = 0x48;
            TxBuff[1] = 0x10;
            TxBuff[2] = 0x00;

            serialPort1.Write(TxBuff, 0, 3);

            return CheckRx(1000, new Byte[] { 0x30, 0x31 });
        }

        /// <summary>
        /// Sends 0x38 0x30 0x00 and waits five seconds, the longest pause in the write.
        /// </summary>
        private bool EP_Command_Erase()
        {
            InitBuff();
            TxBuff[0] = 0x38;
            TxBuff[1] = 0x30;
            TxBuff[2] = 0x00;
            serialPort1.Write(TxBuff, 0, 3);

            return CheckRx(5000, new Byte[] { 0x30, 0x31 });
        }

        /// <summary>
        /// Pauses the given number of milliseconds, then returns true.
        /// </summary>
        private bool CheckRx(int sleep, Byte[] Data)
        {
            Thread.Sleep(sleep);

            return true;
        }

        /// <summary>
        /// Reads the second line, decodes the text after its sixth character and takes _Address
        /// from the first two bytes; any parse exception returns false.
        /// </summary>
        private bool ET_CheckHexFile(string fileName)
        {
            // The reader is created before the try, so a file that can't be opened throws to the
            // caller instead of returning false.
            StreamReader sr = new StreamReader(fileName);
            bool check = false;
            try
            {
                sr.ReadLine();
                string line = sr.ReadLine();

                int discarded = 0;
                byte[] value = HexEncoding.GetBytes(line.Remove(0, 6), out discarded);

                _Address = value[0] * 256;
                _Address += value[1];

                check = true;
            }
            catch
            {
            }
            finally
            {
                sr.Close();
            }

            return check;
        }

        /// <summary>
        /// Accepts the file when bytes 4 and 5 of the decoded second line are both zero; _Address
        /// is taken from bytes 0 and 1 only when byte 2 is zero.
        /// </summary>
        private bool NIS_CheckHexFile(string fileName)
        {
            StreamReader sr = new StreamReader(fileName);
            bool check = false;
            try
            {
                sr.ReadLine();
                string line = sr.ReadLine();

                int discarded = 0;
                byte[] value = HexEncoding.GetBytes(line.Remove(0, 6), out discarded);

                if (value[2] == 0x00)
                {
                    _Address = value[0] * 256;
                    _Address += value[1];
                }
                if (value[4] == 0x00 & value[5] == 0x00)
                {
                    check = true;
                }
            }
            catch
            {
            }
            finally
            {
                sr.Close();
            }

            return check;
        }

        /// <summary>
        /// Decodes the second line after its eighth character; when byte 2 is 0xFF it also fills
        /// _Address and _modelCheckCode, which EP_WriteProcess needs later.
        /// </summary>
        private bool EP_CheckHexFile(string fileName)
        {
            StreamReader sr = new StreamReader(fileName);
            bool check = false;
            try
            {
                sr.ReadLine();
                string line = sr.ReadLine();

                int discarded = 0;
                byte[] value = HexEncoding.GetBytes(line.Remove(0, 8), out discarded);

                if (value[2] == 0xFF)
                {
                    _Address = value[0] * 256;
                    _Address += value[1];

                    _modelCheckCode[0] = value[4];
                    _modelCheckCode[1] = value[5];
                    _modelCheckCode[2] = value[7];
                    _modelCheckCode[3] = value[8];
                    _modelCheckCode[4] = value[10];
                }
                // Acceptance is tested apart from the 0xFF case, so a file can pass while
                // _modelCheckCode keeps its previous contents.
                if (value[4] == 0x58 & value[5] == 0x53)
                {
                    check = true;
                }
            }
            catch
            {
            }
            finally
            {
                sr.Close();
            }

            return check;
        }

        /// <summary>
        /// Clears TxBuff so earlier frames leave nothing behind, then clears RxBuff and its count
        /// for the next reply.
        /// </summary>
        private void InitBuff()
        {
            TxBuff.Initialize();
            for (int i = 0; i < TxBuff.Length; i++)
            {
                TxBuff[i] = 0;
            }

            // Locked like serialPort1_DataReceived, so a reply byte is never appended mid-reset.
            lock (RxBuff)
            {
                RxBuff.Initialize();
                for (int i = 0; i < RxBuff.Length; i++)
                {
                    RxBuff[i] = 0;
                }

                _RxCount = 0;
            }
        }

        /// <summary>
        /// Runs on a SerialPort event thread whenever bytes arrive, appending all buffered bytes at
        /// _RxCount so replies build up in order from index 0 after each InitBuff.
        /// </summary>
        private void serialPort1_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            lock (RxBuff)
            {
                int arrayCount = serialPort1.BytesToRead;
                serialPort1.Read(RxBuff, _RxCount, arrayCount);
                _RxCount += arrayCount;
            }
        }

        /// <summary>
        /// Lets the worker thread route label changes to the UI thread through Invoke.
        /// </summary>
        private delegate void CallbackSetLabelText(Label target, string Text, Color color);

        private void SetLabelText(Label target, string text, Color color)
        {
            target.Text = text;
            target.ForeColor = color;
        }

        /// <summary>
        /// Keeps the window open while a write runs; otherwise closes the port and releases
        /// flash.dat.
        /// </summary>
        private void FormMain_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (backgroundWorker1.IsBusy)
            {
                // The dialog offers only OK, so dismissing it always cancels the close.
                if (MessageBox.Show(this, "Can't close program.", "WARNIG", MessageBoxButtons.OK) == DialogResult.OK)
                {
                    e.Cancel = true;
                    return;
                }
            }

            if (serialPort1.IsOpen) serialPort1.Close();
            _bootRom.Close();
        }

        /// <summary>
        /// Switches serialPort1 to the chosen name and saves it so the next start selects it again.
        /// </summary>
        private void comboBoxComPort_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // SerialPort does not allow PortName to change while the port is open, so it is closed
            // first.
            if (serialPort1.IsOpen) serialPort1.Close();
            serialPort1.PortName = comboBoxComPort.Text;
            RegUtil.Write("ComPort", serialPort1.PortName);
        }

        /// <summary>
        /// Runs on the worker thread: shows a warning, runs the write for the selected model and
        /// records failure for RunWorkerCompleted.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            CallbackSetLabelText SetLabelText_delegate;

            // InvokeRequired is true on the worker thread, so the label is changed through Invoke
            // on the UI thread.
            if (labelMessage.InvokeRequired)
            {
                SetLabelText_delegate = new CallbackSetLabelText(SetLabelText);
                Invoke(SetLabelText_delegate, new object[]{labelMessage, 
                                    "WARNING: Do not power-off" ,Color.Red});
            }

            if (comboBoxModel.SelectedIndex == 0)
            {
                if (!EP_WriteProcess())
                {
                    if (labelMessage.InvokeRequired)
                    {
                        SetLabelText_delegate = new CallbackSetLabelText(SetLabelText);
                        Invoke(SetLabelText_delegate, new object[]{labelMessage, 
	                                    "Writing Fail" ,Color.Black});
                    }
                    _WritingFail = true;
                    return;
                }
            }
            else
            {
                if (!NIS_WriteProcess())
                {
                    if (labelMessage.InvokeRequired)
                    {
                        SetLabelText_delegate = new CallbackSetLabelText(SetLabelText);
                        Invoke(SetLabelText_delegate, new object[]{labelMessage, 
	                                    "Writing Fail" ,Color.Black});
                    }
                    _WritingFail = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread once DoWork ends, normally or by exception.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // e.Error holds an exception thrown in the work, e.g. by a port that can't be opened.
            if (_WritingFail || e.Error != null)
            {
                labelMessage.Text = "Writing Fail";
                labelMessage.ForeColor = Color.Black;
            }
            else
            {
                labelMessage.Text = "Successful";
                labelMessage.ForeColor = Color.Black;
            }

            // Undoes the disabling done in buttonWrite_Click.
            buttonWrite.Enabled = true;
            comboBoxComPort.Enabled = true;
            comboBoxModel.Enabled = true;
            comboBoxWriteMode.Enabled = true;
            buttonFileOpen.Enabled = true;

            buttonWrite.Select();
        }

        /// <summary>
        /// Runs on the UI thread with the value passed to ReportProgress, which must stay within
        /// the bar's range.
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
            labelStatus.Text = e.ProgressPercentage.ToString() + " %";
        }

        /// <summary>
        /// KeyPreview is on, so Enter reaches the form first and starts a write whenever Write is
        /// enabled.
        /// </summary>
        private void FormMain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && buttonWrite.Enabled)
            {
                this.buttonWrite_Click(sender, e);
            }
        }

        /// <summary>
        /// Chooses the file filter and check method by model index; only a file that passes its
        /// check enables Write.
        /// </summary>
        private void buttonFileOpen_Click(object sender, System.EventArgs e)
        {
            if (comboBoxModel.SelectedIndex == 0)   //EP
            {
                openFileDialog1.Filter = "Mhx Files (*.mhx)|*.mhx|모든파일 (*.*)|*.*";
                openFileDialog1.Title = "Select a RALREDOR PT-Series Hex File";
                openFileDialog1.FileName = string.Empty;
                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    // The check methods set _Address and _modelCheckCode as side effects, so a
                    // file must pass here before writing.
                    _filename = openFileDialog1.FileName;
                    if (EP_CheckHexFile(_filename))
                    {
                        textBoxHexFile.Text = Path.GetFileName(_filename);
                        buttonWrite.Enabled = true;
                    }
                    else
                    {
                        MessageBox.Show("Invalid PT-Series Hex File");
                        buttonWrite.Enabled = false;
                    }
                }
            }
            else if (comboBoxModel.SelectedIndex == 1)  //NIS
            {
                openFileDialog1.Filter = "Mot Files (*.mot)|*.mot|모든파일 (*.*)|*.*";
                openFileDialog1.Title = "Select a RALREDOR NT-Series Hex File";
                openFileDialog1.FileName = string.Empty;
                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    _filename = openFileDialog1.FileName;
                    if (NIS_CheckHexFile(_filename))
                    {
                        textBoxHexFile.Text = Path.GetFileName(_filename);
                        buttonWrite.Enabled = true;
                    }
                    else
                    {
                        MessageBox.Show("Invalid NT-Series Hex File");
                        buttonWrite.Enabled = false;
                    }
                }
            }
            else    // E-Series
            {
                // Any other model index uses ET_CheckHexFile, which sets only _Address.
                openFileDialog1.Filter = "Mot Files (*.mot)|*.mot|모든파일 (*.*)|*.*";
                openFileDialog1.Title = "Select a CylaTo E-Series Hex File";
                openFileDialog1.FileName = string.Empty;
                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    _filename = openFileDialog1.FileName;
                    if (ET_CheckHexFile(_filename))
                    {
                        textBoxHexFile.Text = Path.GetFileName(_filename);
                        buttonWrite.Enabled = true;
                    }
                    else
                    {
                        MessageBox.Show("Invalid ET-Series Hex File");
                        buttonWrite.Enabled = false;
                    }
                }
            }

            buttonWrite.Select();
        }

        /// <summary>
        /// Checks a port is available and chosen, then starts the write and locks the controls
        /// until RunWorkerCompleted.
        /// </summary>
        private void buttonWrite_Click(object sender, System.EventArgs e)
        {
            // No ports at all disables Write until a file is opened again.
            if (comboBoxComPort.Items.Count <= 0)
            {
                MessageBox.Show("can't find serial port.");
                buttonWrite.Enabled = false;
                return;
            }

            // With no port chosen, serialPort1 would still hold the designer's default name.
            if (comboBoxComPort.SelectedIndex < 0)
            {
                MessageBox.Show("Select a serial port.");
                return;
            }

            // The controls are disabled so model and write mode can't change while the worker
            // reads them.
            backgroundWorker1.RunWorkerAsync();

            buttonWrite.Enabled = false;
            comboBoxComPort.Enabled = false;
            comboBoxModel.Enabled = false;
            buttonFileOpen.Enabled = false;
            comboBoxWriteMode.Enabled = false;
        }

        /// <summary>
        /// Sets the title from the assembly name and version, rebuilds the write modes for the
        /// model, and clears the chosen file.
        /// </summary>
        private void comboBoxModel_SelectedIndexChanged(object sender, EventArgs e)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string AssemblyFileName = Assembly.GetExecutingAssembly().GetName().Name;

            // For model index 0 the modes' indexes 0, 1 and 2 select the branches in
            // EP_WriteProcess.
            if (comboBoxModel.SelectedIndex == 0)
            {
                this.Text = AssemblyFileName + "  v" + version.ToString() + " _ PT-Series";
                comboBoxWriteMode.Items.Clear();
                comboBoxWriteMode.Items.Add("Basic Write");
                comboBoxWriteMode.Items.Add("Emergency Write");
                comboBoxWriteMode.Items.Add("Multi Write");
                comboBoxWriteMode.SelectedIndex = 0;
            }
            else if (comboBoxModel.SelectedIndex == 1)
            {
                // NIS_WriteProcess does not read the write mode, so a single item is offered.
                this.Text = AssemblyFileName + "  v" + version.ToString() + " _ NT-Series ";
                comboBoxWriteMode.Items.Clear();
                comboBoxWriteMode.Items.Add("Emergency Write");
                comboBoxWriteMode.SelectedIndex = 0;
            }
            else
            {
                this.Text = AssemblyFileName + "  v" + version.ToString() + " _ E-Series ";
                comboBoxWriteMode.Items.Clear();
                comboBoxWriteMode.Items.Add("Emergency Write");
                comboBoxWriteMode.SelectedIndex = 0;
            }

            // Forces the file to be opened again, so it passes the check for the newly chosen
            // model.
            textBoxHexFile.Text = string.Empty;
            buttonWrite.Enabled = false;
        }
    }
}
