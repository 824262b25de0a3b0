using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;

namespace CoSA
{
    /// <summary>
    /// Interaction logic for FRM_KeyGen.xaml
    /// </summary>
    public partial class FRM_KeyGen : Window
    {
        readonly ENG_Cripto eNG_Cripto = new ENG_Cripto();
        public FRM_KeyGen()
        {
            InitializeComponent();
            DatPick.SelectedDate = DateTime.Now.AddDays(367);
        }

        private void BTN_Register_Click(object sender, RoutedEventArgs e)
        {
            if (TB_Name.Text != "")
            {
                TB_out.Text = "\r\nPrivate Key:" + string.Join<byte>("-", eNG_Cripto.secretkey);
                TB_out.Text += "\r\nPublic Key:" + string.Join<byte>("-", eNG_Cripto.AesKeyFromString(TB_Name.Text));

                DateTime selectedDateValue = DatPick.SelectedDate.Value;
                string mDataString = selectedDateValue.Date.ToString("ddMMyyyy");

                string encripter = TB_uniqueID.Text + "-" + mDataString;

                byte[] encripted = eNG_Cripto.EncryptStringToBytes_Aes(encripter, eNG_Cripto.AesKeyFromString(TB_Name.Text), eNG_Cripto.secretkey);
                TB_out.Text += "\r\nEncripetd key:" + string.Join<byte>("-", encripted);
                TB_Key.Text = Convert.ToBase64String(encripted);

                string decriped = eNG_Cripto.DecryptStringFromBytes_Aes(Convert.FromBase64String(TB_Key.Text), eNG_Cripto.AesKeyFromString(TB_Name.Text), eNG_Cripto.secretkey);
                TB_out.Text += "\r\n" + decriped + "\r\n";
            }

            if (TB_FTPuser.Text != "" && TB_FTPpwd.Text != "" && TB_FTPfolder.Text != "")
            {
                string FTP = TB_FTPuser.Text + ";" + TB_FTPpwd.Text + ";" + TB_FTPfolder.Text;
                TB_out.Text += "\r\nFTP:" + FTP;
                byte[] encriptedFTP = eNG_Cripto.EncryptStringToBytes_Aes(FTP, eNG_Cripto.AesKeyFromString(TB_Name.Text), eNG_Cripto.secretkey);
                TB_out.Text += "\r\nEncripetd FTP:" + string.Join<byte>("-", encriptedFTP);
                string encriptedBase64 = Convert.ToBase64String(encriptedFTP);

                TB_ftp_User.Text = encriptedBase64.Substring(0, encriptedBase64.Length / 2);
                TB_ftp_pwd.Text = encriptedBase64.Substring(encriptedBase64.Length / 2);

                string decriptedFTP = eNG_Cripto.DecryptStringFromBytes_Aes(Convert.FromBase64String(TB_ftp_User.Text + TB_ftp_pwd.Text), eNG_Cripto.AesKeyFromString(TB_Name.Text), eNG_Cripto.secretkey);
                TB_out.Text += "\r\n" + decriptedFTP + "\r\n";
            }
        }

        private void BTN_Encr_Click(object sender, RoutedEventArgs e)
        {

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "HEX files (*.hex)|*.hex";
            if (openFileDialog.ShowDialog() == true)
            {

                string txt_data = string.Empty;
                StreamReader streamReader = new StreamReader(openFileDialog.FileName);
                txt_data = streamReader.ReadToEnd();
                streamReader.Close();
                string encripted = Convert.ToBase64String(eNG_Cripto.EncryptStringToBytes_Aes(txt_data, eNG_Cripto.AesKeyFromString("HexFirmware"), eNG_Cripto.secretkey));
                TB_out.Text = encripted;
                StreamWriter streamWriter = new StreamWriter(openFileDialog.FileName + ".enc");
                streamWriter.Write(encripted);
                streamWriter.Close();
            }
        }
    }
}
