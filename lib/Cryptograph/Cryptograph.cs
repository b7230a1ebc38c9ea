/*
 * Encrypts and decrypts byte arrays, strings and files with a password using AES in CBC mode.
 * Every public overload ends in Encrypt(byte[], byte[]) or Decrypt(byte[], byte[]). These hash the
 * password with SHA-256 and pass the 32-byte hash to the internal routines, where
 * Rfc2898DeriveBytes with a random 16-byte salt yields both the 256-bit key and the 16-byte IV.
 * Encryption puts 16 random bytes in front of the plaintext and inserts the salt into the output
 * after the first ciphertext block. Decryption reads the salt back from that position, rejoins the
 * ciphertext and drops the 16-byte prefix. The file methods encrypt a whole file in memory and
 * swap the result in through a temporary file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cryptograph
{
    /// <summary>
    /// AES-256方式128bitブロック 暗号化用クラス
    /// </summary>
    public static class Cryptograph
    {
        #region 暗号化系
        #region 暗号化

        /// <summary>
        /// 暗号化を行います
        /// パスワードはstringからバイト配列となり、先の関数を呼びます
        /// </summary>
        /// <param name="data">暗号化する文字列</param>
        /// <param name="password">パスワード文字列</param>
        /// <returns>暗号化された文字配列</returns>
        public static byte[] Encrypt(string data, string password)
        {
            // The password string becomes UTF-8 bytes, so Decrypt must be given the same string to
            // produce the same bytes.
            var pass = Encoding.UTF8.GetBytes(password);
            return Encrypt(data, pass);
        }

        /// <summary>
        /// 暗号化を行います
        /// 暗号化用データはstringからバイト配列となり、先の関数を呼びます
        /// </summary>
        /// <param name="data">暗号化用データ配列</param>
        /// <param name="password">パスワード文字列</param>
        /// <returns>暗号化された文字配列</returns>
        public static byte[] Encrypt(string data, byte[] password)
        {
            return Encrypt(Encoding.UTF8.GetBytes(data), password);
        }

        /// <summary>
        /// 暗号化を行います
        /// SHA256で生成された32バイトのパスワードを利用します
        /// </summary>
        /// <param name="data">暗号化するデータ配列</param>
        /// <param name="password">パスワード配列</param>
        /// <returns>返り値は以下の構造となる暗号化された文字配列
        /// 暗号化された配列の先頭16バイト
        /// Rfc2898DeriveBytesの初期値16バイト
        /// 暗号化された配列の残り
        /// </returns>
        public static byte[] Encrypt(byte[] data, byte[] password)
        {
            //ランダム生成用
            byte[] initKey = new byte[16];
            // A new salt is drawn on every call, so encrypting the same data with the same
            // password twice gives different output, each carrying its own salt.
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(initKey);
                random.GetBytes(salt);
            }

            //一つ結合しておく
            byte[] targetByteArray = new byte[initKey.Length + data.Length];
            //initkeyを大きくすると返り値が増える
            Span<byte> initSpan = targetByteArray.AsSpan().Slice(0, initKey.Length);
            //同様
            Span<byte> dataSpan = targetByteArray.AsSpan().Slice(initKey.Length, data.Length);
            // The plaintext actually encrypted is the 16 random bytes followed by the caller's
            // data; Decrypt removes those 16 bytes after decryption.
            initKey.AsSpan().CopyTo(initSpan);
            data.AsSpan().CopyTo(dataSpan);

            //パスワードはSHA256で
            SHA256 sha2 = SHA256.Create();
            // Hashing gives a fixed 32-byte input to the key derivation whatever the password
            // length, including an empty password; Decrypt hashes the same way.
            byte[] sha2hash = sha2.ComputeHash(password);
            sha2.Dispose();

            //暗号化開始
            byte[] target = EncryptInternal(targetByteArray, sha2hash, salt);
            //返り値のSpan
            Span<byte> targetSpan = target.AsSpan();
            // Output length is the ciphertext length plus 16 for the salt. With the default PKCS7
            // padding, 20 data bytes become a 36-byte plaintext, padded to 48 bytes of ciphertext,
            // giving a 64-byte result.
            byte[] result = new byte[salt.Length + target.Length];
            Span<byte> resultSpan = result.AsSpan();
            var initSpan2 = resultSpan.Slice(0, initKey.Length);
            var saltSpan = resultSpan.Slice(initKey.Length, salt.Length);
            var targetSpan2 = resultSpan.Slice(initKey.Length + salt.Length, result.Length - salt.Length - initKey.Length);
            // Final layout: ciphertext bytes 0 to 15, then the salt at offsets 16 to 31, then the
            // remaining ciphertext from offset 32. DecryptInternal relies on exactly these
            // offsets.
            targetSpan.Slice(0, initKey.Length).CopyTo(initSpan2);
            targetSpan.Slice(initKey.Length, target.Length - initKey.Length).CopyTo(targetSpan2);
            salt.AsSpan().CopyTo(saltSpan);

            return result;

        }

        /// <summary>
        /// 暗号化したデータをファイルに直接書き込む処理
        /// 暗号化も書き込みも同期処理
        /// </summary>
        /// <param name="filePath">暗号化するファイルパス</param>
        /// <param name="password">パスワード</param>
        public static void EncryptFile(string filePath, byte[] password)
        {
            // The whole file is read into memory and encrypted before anything is written, so a
            // failure while reading or encrypting leaves the file untouched.
            byte[] bytes;
            //コピー元ファイルストリーム
            using (MemoryStream sourceMemoryStream = new MemoryStream())
            using (StreamReader sourceStream = new StreamReader(filePath))
            {
                //ストリームコピー
                sourceStream.BaseStream.CopyTo(sourceMemoryStream);
                //暗号化
                bytes = Encrypt(sourceMemoryStream.ToArray(), password);
            }
            //コピー先は同じフォルダの一時ファイル、書き終えてから元のファイルと置き換える
            string temporaryPath = filePath + "." + Path.GetRandomFileName();
            // The random suffix makes a name clash unlikely, and FileMode.CreateNew throws rather
            // than overwrite an existing file.
            try
            {
                using (FileStream fileStream = new FileStream(temporaryPath, FileMode.CreateNew))
                {
                    //バイト配列を書き込む
                    fileStream.Write(bytes, 0, bytes.Length);
                }
                // The temporary file takes the place of the original in one step, with no backup
                // kept, so the original is only lost once the encrypted copy is fully written.
                File.Replace(temporaryPath, filePath, null);
            }
            finally
            {
                // After a successful Replace the temporary file no longer exists, and File.Delete
                // does nothing for a missing file. On failure this removes the partial copy.
                File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// 暗号化したデータをファイルに直接書き込む処理
        /// 暗号化は同期処理
        /// 書き込みは非同期処理が行われる
        /// ファイルが消えることはないが、
        /// 暗号化前のデータがそのまま保存される危険性があるので、
        /// 暗号化出来たことが確認できた場合のみ、暗号化ファイルを開く
        /// 一時ファイルに書き終えてから置き換えるので、キャンセルや書き込みの障害でも元のファイルは残ります
        /// </summary>
        /// <param name="filePath">暗号化するファイルパス</param>
        /// <param name="password">パスワード</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns></returns>
        public static async Task EncryptFileAsync(string filePath, byte[] password, CancellationToken ct)
        {
            // The token is only observed by WriteAsync; reading and encrypting still run
            // synchronously before the first await.
            byte[] bytes = Array.Empty<byte>();
            //コピー元ファイルストリーム
            using (MemoryStream sourceMemoryStream = new MemoryStream())
            using (StreamReader sourceStream = new StreamReader(filePath))
            {
                //ストリームコピー
                sourceStream.BaseStream.CopyTo(sourceMemoryStream);
                //暗号化
                bytes = Encrypt(sourceMemoryStream.ToArray(), password);
            }
            //コピー先は同じフォルダの一時ファイル、書き終えてから元のファイルと置き換える
            string temporaryPath = filePath + "." + Path.GetRandomFileName();
            try
            {
                // A cancelled or failed write throws before File.Replace, so the finally block
                // removes the temporary file and the original remains as it was.
                using (FileStream fileStream = new FileStream(temporaryPath, FileMode.CreateNew))
                {
                    //バイト配列を書き込む
                    await fileStream.WriteAsync(bytes, 0, bytes.Length, ct);
                }
                // Runs only after the write has finished, so the file at filePath is never
                // replaced by a partly written copy.
                File.Replace(temporaryPath, filePath, null);
            }
            finally
            {
                File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// 暗号化用メソッド
        /// </summary>
        /// <param name="target">暗号化するバイト配列</param>
        /// <param name="password">パスワードのバイト配列</param>
        /// <param name="salt">Rfc2898DeriveBytesの初期値</param>
        /// <returns></returns>
        private static byte[] EncryptInternal(byte[] target, byte[] password, byte[] salt)
        {
            //暗号化設定類
            //暗号化アルゴリズムはAES256
            //ブロック暗号は128bit(16byte)
            //CBCで行います
            //反復回数は10回です
            using (AesManaged aes = new AesManaged())
            using (Rfc2898DeriveBytes derivable = new Rfc2898DeriveBytes(password, salt, 10))
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                // Key and IV come from one derivation stream: the first 32 bytes form the key and
                // the next 16 form the IV. DecryptInternal must request them in the same order and
                // sizes.
                aes.Key = derivable.GetBytes(aes.KeySize / 8);
                aes.IV = derivable.GetBytes(aes.BlockSize / 8);
                using (ICryptoTransform encrypter = aes.CreateEncryptor())
                using (MemoryStream memoryStream = new MemoryStream())
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encrypter, CryptoStreamMode.Write))
                {
                    //ここで本格的に暗号化開始
                    cryptoStream.Write(target, 0, target.Length);
                    // Closing flushes the final padded block into the memory stream; calling
                    // ToArray before this would lose the last block.
                    cryptoStream.Close();
                    return memoryStream.ToArray();
                }
            }
        }
        #endregion 暗号化

        #region 複合化

        /// <summary>
        /// 引数にパスワードのstringを入れる
        /// パスワードのバイト配列が
        /// 先の処理に渡される
        /// 戻り値は復号化されたデータのバイト配列
        /// </summary>
        /// <param name="data"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static byte[] Decrypt(string data, string password)
        {
            var pass = Encoding.UTF8.GetBytes(password);
            return Decrypt(data, pass);
        }

        /// <summary>
        /// 引数には、暗号化されたデータのstringを入れて、
        /// stringをUTF8でバイト配列に変換して上に渡す
        /// 戻り値は復号化されたデータのバイト配列となる
        /// </summary>
        /// <param name="data"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static byte[] Decrypt(string data, byte[] password)
        {
            return Decrypt(Encoding.UTF8.GetBytes(data), password);
        }

        /// <summary>
        /// 複合化用メソッド
        /// 引数には、暗号化されたデータのバイト配列と、
        /// パスワードのバイト配列が入り、
        /// 先の処理に渡される
        /// 戻り値は復号化されたデータのバイト配列
        /// </summary>
        /// <param name="data"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static byte[] Decrypt(byte[] data, byte[] password)
        {
            // Hashing must match Encrypt exactly, otherwise the derived key and IV differ.
            SHA256 sha2 = SHA256.Create();
            byte[] sha2hash = sha2.ComputeHash(password);
            sha2.Dispose();
            byte[] target = DecryptInternal(data, sha2hash);
            // The decrypted plaintext starts with the 16 random bytes that Encrypt added, so they
            // are dropped and only the caller's data is returned.
            byte[] result = new byte[target.Length - 16];
            target.AsSpan(16).CopyTo(result);

            return result;
        }


        /// <summary>
        /// 複合化用メソッド
        /// 引数には、暗号化されたデータのバイト配列と、
        /// パスワードのバイト配列が入る
        /// 初期化用の16バイトと復号化データを返す
        /// </summary>
        /// <param name="target"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private static byte[] DecryptInternal(byte[] target, byte[] password)
        {
            #region Salt取得
            Span<byte> targetSpan = target;
            //暗号化の時にrfc2898DeriveBytesに与えた値の128bitを取得(復号化用)
            var salt = new byte[16];
            // The salt sits at offsets 16 to 31 of the encrypted array. Input shorter than 32
            // bytes makes this slice throw.
            targetSpan.Slice(16, 16).CopyTo(salt);
            #endregion Salt取得

            #region 暗号化コア部分
            //暗号化設定類
            //暗号化アルゴリズムはAES256
            //ブロック暗号は128bit(16byte)
            //CBCで行います
            //反復回数は10回です
            using (AesManaged aes = new AesManaged())
            using (Rfc2898DeriveBytes derivable = new Rfc2898DeriveBytes(password, salt, 10))
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Key = derivable.GetBytes(aes.KeySize / 8);
                aes.IV = derivable.GetBytes(aes.BlockSize / 8);
                using (ICryptoTransform decrypter = aes.CreateDecryptor())
                using (MemoryStream memoryStream = new MemoryStream())
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decrypter, CryptoStreamMode.Write))
                {
                    //ここで本格的に復号化開始
                    //追加でデータから初期化Byteと復号用Byteを除いておく
                    cryptoStream.Write(target, 0, 16);
                    // Writing bytes 0 to 15 and then everything from offset 32 rebuilds the
                    // original ciphertext without the salt.
                    cryptoStream.Write(target, 32, target.Length - 32);
                    cryptoStream.Close();
                    // Close flushes the last block and removes the padding; with a wrong password
                    // this step usually throws CryptographicException.
                    return memoryStream.ToArray();
                }
            }
        }
        #endregion 暗号化コア部分
        #endregion 複合化
        #endregion 暗号化系
    }
}
