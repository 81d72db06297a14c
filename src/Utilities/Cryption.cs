namespace Torlalor.UpdateManager.Utilities 
{
using System.Text;
using System.Security.Cryptography;    
    /// <summary>
   /// This the main UM class to encrypt and decrypt.
   /// This is used to encrypt/decrypt to be stored in "Update_manager.exe.config" file.
    /// </summary>
    public static class Cryption
    {
            ///<Summary>
            /// Please Don't Change the key as Client side might be using the same key. 
            /// This method is for cryption
            ///</Summary>
        public static string Crypt(string input,int number) 
        {
            // A null input throws here; an empty input returns an empty string.
            StringBuilder sb = new StringBuilder(input.Length);
            foreach (char c in input.ToCharArray())
            {
                // XOR undoes itself, so calling Crypt again with the same number restores the
                // input; the char cast keeps only number's low 16 bits.
                sb.Append((char)(c ^ number));
            }
            return sb.ToString();
        }
    }
}
