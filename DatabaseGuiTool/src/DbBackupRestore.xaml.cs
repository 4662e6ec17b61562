/*
 * A window that lets the user pick a local SQL Server instance, choose Backup or Restore, pick a
 * .bak file and run the operation on a background thread. Opening the server drop-down rebuilds
 * the instance list and a map of each instance's Backup folder from the registry. The browse
 * handler writes the chosen paths into static ConstantString fields, which the worker methods read
 * to build DatabaseBackup or DatabaseRestore. Browsing therefore has to come after the instance
 * and operation are chosen. Progress and errors reach the results box through the textShow event,
 * invoked on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Data.SqlClient;
using System.Management;
namespace DatabaseGuiTool
{
    public delegate void TextBoxChange(string content);
    /// <summary>
    /// DbBackupRestore.xaml 的交互逻辑
    /// </summary>
    public partial class DbBackupRestore : Window
    {
        /// <summary>
        /// Each raise in this class goes through Application.Current.Dispatcher.Invoke, so its
        /// handler DbBackupRestore_textShow runs on the UI thread even when raised from a worker.
        /// </summary>
        private event TextBoxChange textShow;
        /// <summary>
        /// Maps each listed instance name to its SQLPath registry value plus \Backup; for example,
        /// C:\SQL\MSSQL becomes C:\SQL\MSSQL\Backup. This is the browse dialogs' starting folder
        /// and the restore source path.
        /// </summary>
        private Dictionary<string, string> InitialDic = new Dictionary<string, string>();

        public DbBackupRestore()
        { 
            InitializeComponent();
            textShow += new TextBoxChange(DbBackupRestore_textShow);
        }
        private void sqlComboBox_DropDownOpened(object sender, EventArgs e)
        {
            GetServerList();
        }
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Both dialogs need a selected instance because their starting folder is looked up in
            // InitialDic under that name.
            if (sqlComboBox.SelectedIndex != -1)
            {
                if (rdbRestore.IsChecked.HasValue && rdbRestore.IsChecked.Value)
                {
                    OpenFileDialog myFileBrowser = new OpenFileDialog();
                    myFileBrowser.ValidateNames = true;
                    myFileBrowser.Multiselect = false;
                    myFileBrowser.InitialDirectory = InitialDic[sqlComboBox.SelectedValue.ToString()];
                    myFileBrowser.AddExtension = true;
                    myFileBrowser.Filter = "BAK File (*.bak)|*.bak";
                    // After a cancel, FileName is empty, so the text box and InputFilePath become
                    // empty and btnRun_Click asks for a backup file.
                    myFileBrowser.ShowDialog();
                    txtBrowse.Text = myFileBrowser.FileName;
                    // The instance's Backup folder is stored here, not the chosen file's folder,
                    // because restore places the data and log files in the Data folder beside it.
                    ConstantString.InputSourcePath = InitialDic[sqlComboBox.SelectedValue.ToString()];
                    ConstantString.InputFilePath = txtBrowse.Text;
                }
                else if (rdbBackup.IsChecked.HasValue && rdbBackup.IsChecked.Value)
                {
                    SaveFileDialog myFileBrowserSave = new SaveFileDialog();
                    myFileBrowserSave.ValidateNames = true;
                    myFileBrowserSave.InitialDirectory = InitialDic[sqlComboBox.SelectedValue.ToString()];
                    myFileBrowserSave.Filter = "BAK File (*.bak)|*.bak";
                    myFileBrowserSave.ShowDialog();
                    txtBrowse.Text = myFileBrowserSave.FileName;
                    ConstantString.OutputFilePath = txtBrowse.Text;
                    // The server writes the backup into its own Backup folder under the chosen
                    // name, and DoBackup copies it afterwards. Example: choosing D:\out\fleet.bak
                    // with starting folder C:\SQL\Backup gives OutputSourcePath
                    // C:\SQL\Backup\fleet.bak.
                    ConstantString.OutputSourcePath = myFileBrowserSave.InitialDirectory + "\\" +myFileBrowserSave.SafeFileName;
                }
                else
                {
                    MessageBox.Show("Please select the operation (Backup\\Restore?)", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            else
            {
                MessageBox.Show("Please select a SQL server!", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        private void btnRun_Click(object sender, RoutedEventArgs e)
        {            
            txtResult.Text = string.Empty;
            if (sqlComboBox.SelectedIndex != -1)
            {
                if (rdbRestore.IsChecked.HasValue && rdbRestore.IsChecked.Value)
                {
                    if (string.IsNullOrEmpty(txtBrowse.Text))
                    {
                        MessageBox.Show("Please select the backup file!", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        // The restore runs on a BackgroundWorker so the window stays responsive;
                        // no completion handler is attached, so results and errors are reported
                        // only through textShow inside DoRestore.
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.DoWork += new DoWorkEventHandler(restoreWorker_DoWork);
                        worker.RunWorkerAsync();
                    }
                }
                else if (rdbBackup.IsChecked.HasValue && rdbBackup.IsChecked.Value)
                {
                    if (string.IsNullOrEmpty(txtBrowse.Text))
                    {
                        MessageBox.Show("Give a name for the backup file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.DoWork += new DoWorkEventHandler(backupWorker_DoWork);
                        worker.RunWorkerAsync();
                    }
                }
                else
                {
                    MessageBox.Show("Please select the operation (Backup\\Restore?)", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            else
            {
                MessageBox.Show("Please select a SQL server!", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        /// <summary>
        /// Emptying the text box when the operation changes makes btnRun_Click require a fresh
        /// browse for the new operation.
        /// </summary>
        private void rdbBackup_Unchecked(object sender, RoutedEventArgs e)
        {
            ConstantString.OutputFilePath = string.Empty;
            txtBrowse.Text = string.Empty;
        }
        private void rdbRestore_Unchecked(object sender, RoutedEventArgs e)
        {
            ConstantString.OutputFilePath = string.Empty;
            txtBrowse.Text = string.Empty;
        }
        private void sqlComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            txtBrowse.Text = string.Empty;
            if (((ComboBox)sender).SelectedIndex != -1)
            {
                // Only the instance name is kept; DoBackup and DoRestore prefix the machine name
                // to form the server name.
                ConstantString.SelectServer = ((ComboBox)sender).SelectedValue.ToString();
            }
            else
            {
                ConstantString.SelectServer = string.Empty;
            }
        }

        #region Backgroundworker Event
        private void backupWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DoBackup();
        }
        private void restoreWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DoRestore();
        }
        #endregion

        #region Self Event Function
        private void DbBackupRestore_textShow(string content)
        {
            txtResult.Text += content;
        }
        #endregion

        #region Method
        /// <summary>
        /// Builds the server name as machine\instance (PC1 and SQLEXPRESS give PC1\SQLEXPRESS) and
        /// backs up to OutputSourcePath. Each Dispatcher.Invoke blocks this worker until the UI
        /// thread has appended the text.
        /// </summary>
        private void DoBackup()
        {
            Thread.Sleep(1000);
            Application.Current.Dispatcher.Invoke(textShow, "Starting Backup...\n\n");
            DatabaseBackup myBackup = new DatabaseBackup(Environment.MachineName + "\\" + ConstantString.SelectServer, ConstantString.OutputSourcePath);
            try
            {
                myBackup.StartBackup();
                // Success is reported once the server finishes writing, before the copy, so a
                // failing copy or delete adds an error message after it.
                Application.Current.Dispatcher.Invoke(textShow, "Backup Success!");

                // Paths are compared ignoring case, as Windows paths are; if the user picked the
                // server's own Backup folder, the file is already in place and is kept.
                if (!ConstantString.OutputFilePath.Equals(ConstantString.OutputSourcePath, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    File.Copy(ConstantString.OutputSourcePath, ConstantString.OutputFilePath, true);
                    File.Delete(ConstantString.OutputSourcePath);
                }
            }
            catch (SqlException ex)
            {
                // Server error number 233 gets a fixed retry message instead of the server's text;
                // any other SqlException shows its own message.
                if (ex.Number == 233)
                    Application.Current.Dispatcher.Invoke(textShow, "Some errors happen while backuping database, the error message is below:\n" + @"Can not connect to SQL server, please wait for a minute and try it again!");
                else
                    Application.Current.Dispatcher.Invoke(textShow, "Some errors happen while backuping database, the error message is below:\n" + ex.Message);
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(textShow, "Some errors happen while backuping database, the error message is below:\n" + ex.Message);
            }
        }
        /// <summary>
        /// Follows the same flow as DoBackup: it restores from InputFilePath on machine\instance,
        /// and the data folder comes from the InputSourcePath that browsing set.
        /// </summary>
        private void DoRestore()
        {
            Thread.Sleep(1000);
            Application.Current.Dispatcher.Invoke(textShow, "Starting Restore...\n\n");
            DatabaseRestore myRestore = new DatabaseRestore(Environment.MachineName + "\\" + ConstantString.SelectServer, ConstantString.InputFilePath);
            try
            {
                myRestore.StartRestore();
                Application.Current.Dispatcher.Invoke(textShow, "Restore Success!");
            }
            catch (SqlException ex)
            {
                // Error number 3201 gets a fixed message about the file's location instead of the
                // server's text.
                if (ex.Number == 3201)
                    Application.Current.Dispatcher.Invoke(textShow, "Some errors happen while restoring database, the error message is below:\n" + @"Can not open the backup file from this location. Please move the backup file to another location and have one new trial.");
                else
                    Application.Current.Dispatcher.Invoke(textShow, "Some errors happen while restoring database, the error message is below:\n" + ex.Message);
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(textShow, "Some errors happen while backuping database, the error message is below:\n" + ex.Message);
            }
        }
        /// <summary>
        /// Reads InstalledInstances under the Microsoft SQL Server registry key and lists each
        /// instance whose Setup key has SQLPath. A "32" result reads the native Microsoft key; any
        /// other result reads under Wow6432Node first. When no instance list is found there, it
        /// falls back to the native key.
        /// </summary>
        private void GetServerList()
        {
            try
            {
                // Both are cleared and later filled in pairs, so every combo box item has the
                // InitialDic entry the browse handler looks up.
                sqlComboBox.Items.Clear();
                InitialDic.Clear();
                Microsoft.Win32.RegistryKey Lm = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey Software = Lm.OpenSubKey("SOFTWARE");
                Microsoft.Win32.RegistryKey MicrosoftKey;
                
                if (Detect3264() == "32")
                {
                    MicrosoftKey = Software.OpenSubKey("Microsoft");
                }
                else
                {
                    MicrosoftKey = Software.OpenSubKey("Wow6432Node").OpenSubKey("Microsoft");
                }
                Microsoft.Win32.RegistryKey SqlServer = MicrosoftKey.OpenSubKey("Microsoft SQL Server");
                // The cast and ?. give null when the key or value is missing, which sends control
                // to the fallback branch below.
                string[] InstalledInstances = (string[])SqlServer?.GetValue("InstalledInstances");
                
                if (InstalledInstances != null)
                {
                    if (InstalledInstances.Count() > 0)
                    {
                        foreach (string InstancesName in InstalledInstances)
                        {
                            try
                            {
                                Microsoft.Win32.RegistryKey InstancesNameSetup = SqlServer.OpenSubKey(InstancesName).OpenSubKey("Setup");
                                // A repeated instance name makes Add throw, so the name is listed
                                // once and keeps its first path.
                                InitialDic.Add(InstancesName, InstancesNameSetup.GetValue("SQLPath").ToString() + @"\" + "Backup");
                                sqlComboBox.Items.Add(InstancesName);
                            }
                            catch
                            {
                                // An instance without a readable Setup\SQLPath is left out of the
                                // list, and the loop continues with the next one.
                                ;
                            }
                        }
                    }
                }
                else
                {
                    Microsoft.Win32.RegistryKey Microsoft1 = Software.OpenSubKey("Microsoft");
                    Microsoft.Win32.RegistryKey SqlServer1 = Microsoft1.OpenSubKey("Microsoft SQL Server");
                    InstalledInstances = (string[])SqlServer1.GetValue("InstalledInstances");
                    if (InstalledInstances != null)
                    {
                        if (InstalledInstances.Count() > 0)
                        {
                            foreach (string InstancesName in InstalledInstances)
                            {
                                try
                                {
                                    Microsoft.Win32.RegistryKey InstancesNameSetup = SqlServer1.OpenSubKey(InstancesName).OpenSubKey("Setup");
                                    InitialDic.Add(InstancesName, InstancesNameSetup.GetValue("SQLPath").ToString() + @"\" + "Backup");
                                    sqlComboBox.Items.Add(InstancesName);
                                }
                                catch
                                {
                                    ;
                                }
                            }
                        }
                    }

                }
            }
            catch
            {
                // A failure outside the per-instance loops, such as a missing registry key, ends
                // the rebuild silently and keeps the instances added so far.
                ;
            }
        }
        /// <summary>
        /// Queries WMI for each processor's AddressWidth and returns the last value as text, such
        /// as "64". It returns null when no processor is returned, which GetServerList treats like
        /// any non-"32" value.
        /// </summary>
        private string Detect3264()
        {
            ConnectionOptions oConn = new ConnectionOptions();
            ManagementScope oMs = new ManagementScope("\\\\localhost", oConn);
            ObjectQuery oQuery = new ObjectQuery("select AddressWidth from Win32_Processor");
            //execute query
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            ManagementObjectCollection oReturnCollection = oSearcher.Get();
            string sAddresswidth = null;
            foreach (ManagementObject oReturn in oReturnCollection)
            {
                sAddresswidth = oReturn["AddressWidth"].ToString();
            }
            return sAddresswidth;
            
        }
        #endregion
    }
}
