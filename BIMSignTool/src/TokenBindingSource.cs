/*
 * Decrypts a two-item string list assigned as this BindingSource's DataSource and stores the
 * results as the application's current and refresh tokens. Setting DataSource raises
 * DataSourceChanged, which drives the whole path, and failures are logged instead of thrown.
 */
using Bim.Common.Context;
using Bim.Common.Utility;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace BIMSignTool
{
    /// <summary>
    /// 当父进程更新Token时，通知子进程时使用的远程消息对象
    /// </summary>
    public class TokenBindingSource : BindingSource
    {

        public TokenBindingSource()
        {
            base.DataSourceChanged += TokenBindingSource_DataSourceChanged;
        }

        void TokenBindingSource_DataSourceChanged(object sender, EventArgs e)
        {
            try
            {
                var tokens = base.DataSource as List<string>;
                // Any other type or item count is ignored, so the stored tokens stay unchanged.
                if (tokens != null && tokens.Count == 2)
                {
                    AppConfiguration.CurrentToken = Undes(tokens[0]);
                    // If this second decryption throws, CurrentToken has already been replaced.
                    AppConfiguration.RefreshToken = Undes(tokens[1]);
                }
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().ErrorFormat("会话更新失败：{0}", ex);
            }

        }

        static string Undes(string str)
        {
            DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
            DES.Key = UTF8Encoding.ASCII.GetBytes("<DESKEY>");
            DES.IV = UTF8Encoding.ASCII.GetBytes("<DES_IV>");
            ICryptoTransform desDecrypt = DES.CreateDecryptor();
            // Invalid Base64 or wrong DES padding throws here, and the event handler logs it.
            byte[] buffer = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(desDecrypt.TransformFinalBlock(buffer, 0, buffer.Length));
        }
    }
}
