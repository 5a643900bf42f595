/*
 * Encrypts a whole file with AES-256 in CBC mode under a key and IV fixed at construction, writing
 * the result to a new file. Encrypt returns 0 on success and -1 on any failure, leaving a message
 * in _error_text; an existing destination is first renamed to a timestamped backup instead of
 * being overwritten.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PathMaster 
{
public class AESFileCrypter
{
    private byte[] _aes_iv = new byte[16];
    private byte[] _aes_key = new byte[32];
    private string _error_text = "";

    /// <summary>
    /// Only the first 32 key bytes and 16 IV bytes are copied; a shorter array throws
    /// ArgumentException, so nothing is encrypted under a key or IV the caller did not give.
    /// </summary>
    public AESFileCrypter(byte[] aes_key, byte[] aes_iv)
    {
        if (aes_key.Length < 32)
        {
            throw new ArgumentException("The key must hold 32 bytes", nameof(aes_key));
        }
        if (aes_iv.Length < 16)
        {
            throw new ArgumentException("The IV must hold 16 bytes", nameof(aes_iv));
        }
        _aes_key = aes_key[..32];
        _aes_iv = aes_iv[..16];
    }

    public int Encrypt(string src_file_path, string dst_file_path)
    {
        if(!File.Exists(src_file_path))
        {
            _error_text = string.Format("Source file `{0}` doesn't exists", src_file_path);
            return -1;
        }

        if(File.Exists(dst_file_path))
        {
            try
            {
                string time = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString();
                // Backup name is the destination plus Unix seconds, e.g. out.bin becomes
                // out.bin.<seconds>.bak; if the rename fails nothing is written.
                File.Move(dst_file_path, dst_file_path + "." + time + ".bak");
            }
            catch
            {
                _error_text = string.Format("Can't make a backup of destination file `{0}`",dst_file_path);
                return -1;
            }
        }

        FileStream fi;
        try
        {
            fi = File.OpenRead(src_file_path);
        }
        catch
        {
            _error_text = string.Format("Can't open source file `{0}` for reading", src_file_path);
            return -1;
        }

        FileStream fo;
        try
        {
            fo = File.Create(dst_file_path);
        }
        catch
        {
            fi.Close();
            _error_text = string.Format("Can't create a destination file `{0}` for writing", dst_file_path);
            return -1;
        }

        Aes aes;
        try
        {
            aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            // Zero padding rounds the output up to whole 16-byte blocks, so a 20-byte file gives
            // 32 bytes and the original length is not recorded.
            aes.Padding = PaddingMode.Zeros;
            aes.Mode = CipherMode.CBC;
            aes.Key = _aes_key;
            aes.IV = _aes_iv;
        }
        catch
        {
            _error_text = "Failed to setup the AES data";
            return -1;
        }

        ICryptoTransform encryptor;
        CryptoStream cs;
        try
        {
            encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
            cs = new CryptoStream(fo, encryptor, CryptoStreamMode.Write);
        }
        catch
        {
            fi.Close();
            fo.Close();
            _error_text = "Failed to create the encryptor";
            return -1;
        }

        int b;
        try
        {
            while((b = fi.ReadByte())!=-1)
            {
                cs.WriteByte((byte)b);
            }
            // Writes the last padded block; this must happen before fo is closed or that block is
            // lost.
            cs.FlushFinalBlock();

            fi.Close();
            fo.Close();
        }
        catch
        {
            // A read or write error, e.g. a full disk, still closes both files.
            fi.Close();
            try { fo.Close(); } catch { }
            _error_text = string.Format("Failed to encrypt `{0}` into `{1}`", src_file_path, dst_file_path);
            return -1;
        }
        finally
        {
            encryptor.Dispose();
            aes.Dispose();
        }

        return 0;
    }
}

}
