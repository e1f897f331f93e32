using System;
using System.Net.Sockets;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
///<summary>
/// Ready Class.
///</summary>
namespace AlbeRo.LumenX.Fpga
{
    public class Ready : IReady
    {
        private const int PORT = 32000;
        private const string ADDR = "127.0.0.1";
        private const int RECEIVE_TIMEOUT_MS = 5000;

        /// <summary>
        /// Dispose of this TCP Client
        /// </summary>
        /// <param name="_client"></param>
        private void DisposeClient(TcpClient _client)
        {
            try
            {
                if (_client != null)
                {
                    _client.GetStream().Flush();
                    _client.GetStream().Close();
                    _client.Close();
                }
            }
            catch (System.Exception e)
            {
                _logger.Error("EXCEPTION in Ready Object: DisposeClient {0}", e.Message);
            }
        }

        /// <summary>
        /// Create a new TCP Client for communication with the FPGA Executable.
        /// </summary>
        /// <returns>TCP Client</returns>
        private TcpClient GetNewClient()
        {
            TcpClient? client = null;
            try
            {
                client = new TcpClient(ADDR, PORT);
                if (client != null)
                {
                    client.SendBufferSize = 1024;
                    client.NoDelay = true;
                    // A reply that does not come in time throws, and the bus lock is released.
                    client.ReceiveTimeout = RECEIVE_TIMEOUT_MS;
                    return client;
                }
            }
            catch (System.Exception e)
            {
                _logger.Error("EXCEPTION in Ready Object: GetNewClient {0}", e.Message);
                if (client != null)
                {
                    DisposeClient(client);
                }
            }
            return null; // No client, return null.
        }

        /// <summary>
        /// Check the FPGA to see if it is ready for communication.
        /// If not, you need to reset it.
        /// </summary>
        /// <param name="name"> Name of FPGA </param>
        /// <returns></returns>
        public bool IsReady(string name)
        {
            TcpClient? _client = null;
            try
            {
                _client = GetNewClient();
                if (_client == null)
                {
                    _logger.Error("ERROR: Null Client in Ready Object: IsReady");
                    return false;   // No State for name
                }
                // Send Request to FPGA Application
                /// All lock calls (Ready, Info, Put and StorageDevice 
                /// need to be locked until the cmd response is finished
                /// which then causes another cmd to be sent. 
                /// We do this because  only afpwrapper.cpp in main() 
                /// only protects the cmd, not the response.  The response 
                /// to this cmd often includes Empty messages.
                bool _locked = false;
                try
                {
                    // The lock is held until the reply has been read, so that no other request
                    // (Info, Put, WriteStore, ReadStore) can get its answer mixed into this one.
                    // If the lock is not free within one second the request is never sent.
                    _locked = System.Threading.Monitor.TryEnter(InterposerControl.i2cLockObject, InterposerControl.I2C_LOCK_TIMEOUT_mS);
                    if (_locked)
                    {
                        string _request = string.Format("ready {0}", name);
                        byte[] _requestBytes = System.Text.Encoding.ASCII.GetBytes(_request);
                        _client.GetStream().Write(_requestBytes, 0, _requestBytes.Length);
                        // Get Response. Will throw exception for timeout
                        byte[] _response = new byte[1024];
                        // A single Read is taken as the whole reply; a reply longer than 1024
                        // bytes, or one split across reads, is cut short here.
                        _client.GetStream().Read(_response, 0, _response.Length);
                        string _reply = System.Text.Encoding.ASCII.GetString(_response).Trim('\0');
                        DisposeClient(_client);
                        // Success is an exact match on the whole reply after trailing NUL padding
                        // is trimmed, so any extra text such as an Empty message or a newline
                        // makes this return false.
                        return _reply.Equals("<error> 0 </error>");
                    }
                    else
                    {
                        _logger.Error("ERROR: IsReady(): Could not get access to I2C bus.");
                        DisposeClient(_client);
                        return false;
                    }

                }
                finally
                {   // always clear the lock no matter what.
                    if (_locked)
                    {
                        // Exit only runs when TryEnter succeeded; calling Monitor.Exit without
                        // owning the lock throws SynchronizationLockException.
                        System.Threading.Monitor.Exit(InterposerControl.i2cLockObject);
                    }
                }
            }
            catch (System.Exception e)
            {
                _logger.Error("EXCEPTION in Ready Object: IsReady {0}", e.Message);
            }
            // Reached only after an exception; the early returns above have already disposed the
            // client or never had one.
            DisposeClient(_client);
            return false;   // No State for name
        }

        /// <summary>
        /// Some Things are not ready even if the FPGA returns true,
        /// So this allows for retry.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        public bool IsReady(string name, int retryCount)
        {
            // A retryCount of zero or less never calls the service and returns false. Each failed
            // try sleeps one second, so a count of 5 can block for about 5 seconds, plus up to one
            // second per try spent waiting on the lock.
            for (int i = 0; i < retryCount; ++i)
            {
                if (IsReady(name))
                {
                    return true;
                }
                _logger.Error("IsReady: Retry access to {0}, Loop = {1} of {2}", name, i, retryCount);
                System.Threading.Thread.Sleep(1000);
            }
            return false;
        }


        /// <summary>
        /// Get Info from the FPGA application. This could return any information.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string Info(string name)
        {
            TcpClient? _client = null;
            try
            {
                _client = GetNewClient();
                if (_client == null)
                {
                    _logger.Error("ERROR: Null Client in Ready Object:Info");
                    return string.Empty;   // No State for name
                }
                // Send Request to FPGA Application
                /// All lock calls (Ready, Info, Put and StorageDevice 
                /// need to be locked until the cmd response is finished
                /// which then causes another cmd to be sent. 
                /// We do this because  only afpwrapper.cpp in main() 
                /// only protects the cmd, not the response.  The response 
                /// to this cmd often includes Empty messages.
                bool _locked = false;
                try
                {
                    _locked = System.Threading.Monitor.TryEnter(InterposerControl.i2cLockObject, InterposerControl.I2C_LOCK_TIMEOUT_mS);
                    if (_locked)
                    {
                        string _request = string.Format("info {0}", name);
                        byte[] _requestBytes = System.Text.Encoding.ASCII.GetBytes(_request);
                        _client.GetStream().Write(_requestBytes, 0, _requestBytes.Length);
                        // Get Response. Will throw exception for timeout
                        byte[] _response = new byte[1024];
                        _client.GetStream().Read(_response, 0, _response.Length);
                        string _reply = System.Text.Encoding.ASCII.GetString(_response).Trim('\0');
                        DisposeClient(_client);
                        return _reply;
                    }
                    else
                    {
                        _logger.Error("ERROR: Info(): Could not get access to I2C bus.");
                        DisposeClient(_client);
                        return string.Empty;
                    }
                }
                finally
                {   // always clear the lock no matter what.
                    if (_locked)
                    {
                        System.Threading.Monitor.Exit(InterposerControl.i2cLockObject);
                    }
                }
            }
            catch (System.Exception e)
            {
                _logger.Error("EXCEPTION in Ready Object: Info {0}", e.Message);
            }
            DisposeClient(_client);
            return string.Empty;   // No State for name
        }

        /// <summary>
        /// Initiate a Firmware Upgrade of the FPGA.
        /// </summary>
        /// <param name="s">Path to Upgrade File</param>
        public void Put(string s)
        {
            TcpClient? _client = null;
            try
            {
                _client = GetNewClient();
                if (_client == null)
                {
                    _logger.Error("ERROR: Null Client in Ready Object:Put");
                    return;   // No State for name
                }

                // we need to pass the s path into a file for pickup on the other side.
                // this clumsy method is to get around some pointer issues in the external function.
                // put_arg is just a parameter holder from this object to the GATEWare object down PCIe
                string _filename = "/tmp/put_arg";
                // The path is passed through this file instead of in the command itself, and the
                // command only carries the file name. The file is written under the bus lock, so
                // concurrent Put calls each send their own path.

                // Send Request to FPGA Application
                /// All lock calls (Ready, Info, Put and StorageDevice 
                /// need to be locked until the cmd response is finished
                /// which then causes another cmd to be sent. 
                /// We do this because  only afpwrapper.cpp in main() 
                /// only protects the cmd, not the response.  The response 
                /// to this cmd often includes Empty messages.
                bool _locked = false;
                try
                {
                    _locked = System.Threading.Monitor.TryEnter(InterposerControl.i2cLockObject, InterposerControl.I2C_LOCK_TIMEOUT_mS);
                    if (_locked)
                    {
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(_filename))
                        {
                            sw.Write(s);
                        }
                        // The service's reply is read but not checked, so Put gives the caller no
                        // sign of success or failure.
                        string _request = string.Format("put {0}", _filename);
                        byte[] _requestBytes = System.Text.Encoding.ASCII.GetBytes(_request);
                        _client.GetStream().Write(_requestBytes, 0, _requestBytes.Length);
                        // Get Response. Will throw exception for timeout
                        byte[] _response = new byte[1024];
                        _client.GetStream().Read(_response, 0, _response.Length);
                        DisposeClient(_client);
                        return;
                    }
                    else
                    {
                        _logger.Error("ERROR: Put(): Could not get access to I2C bus.");
                        DisposeClient(_client);
                        return;
                    }
                }
                finally
                {   // always clear the lock no matter what.
                    if (_locked)
                    {
                        System.Threading.Monitor.Exit(InterposerControl.i2cLockObject);
                    }
                }

            }
            catch (System.Exception e)
            {
                _logger.Error("EXCEPTION in Ready Object: Put {0}", e.Message);
            }
            DisposeClient(_client);
        }

        /// <summary>
        /// Write an emulated eeprom on the FPGA
        /// </summary>
        /// <param name="name"></param>
        /// <param name="offset"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public bool WriteStore(string name, int offset, byte[] values)
        {
            TcpClient? _client = null;
            try
            {
                _client = GetNewClient();
                if (_client == null)
                {
                    _logger.Error("ERROR: Null Client in Ready Object: WriteStore");
                    return false;   // No State for name
                }

                System.Text.StringBuilder values_sb = new System.Text.StringBuilder();
                // Each byte is sent as a decimal number followed by a space. For example {1, 255}
                // becomes "1 255 ", and the full command is "eewrite name offset 2 1 255 ".
                for (int i = 0; i < values.Length; ++i)
                {
                    // A null values array throws here, which the outer catch turns into a false
                    // return.
                    int iVal = Convert.ToInt32(values[i]);
                    values_sb.AppendFormat("{0} ", iVal);
                }

                // Send Request to FPGA Application
                /// All lock calls (Ready, Info, Put and StorageDevice 
                /// need to be locked until the cmd response is finished
                /// which then causes another cmd to be sent. 
                /// We do this because  only afpwrapper.cpp in main() 
                /// only protects the cmd, not the response.  The response 
                /// to this cmd often includes Empty messages.
                bool _locked = false;
                try
                {
                    _locked = System.Threading.Monitor.TryEnter(InterposerControl.i2cLockObject, InterposerControl.I2C_LOCK_TIMEOUT_mS);
                    if (_locked)
                    {
                        string _request = string.Format("eewrite {0} {1} {2} {3}", name, offset, values.Length, values_sb.ToString());
                        byte[] _requestBytes = System.Text.Encoding.ASCII.GetBytes(_request);
                        _client.GetStream().Write(_requestBytes, 0, _requestBytes.Length);
                        // Get Response. Will throw exception for timeout
                        byte[] _response = new byte[1024];
                        _client.GetStream().Read(_response, 0, _response.Length);
                        string _reply = System.Text.Encoding.ASCII.GetString(_response).Trim('\0');
                        DisposeClient(_client);
                        return _reply.Equals("<error> 0 </error>");
                    }
                    else
                    {
                        _logger.Error("ERROR: WriteStore(): Could not get access to I2C bus.");
                        DisposeClient(_client);
                        return false;   // No State for name
                    }

                }
                finally
                {   // always clear the lock no matter what.
                    if (_locked)
                    {
                        System.Threading.Monitor.Exit(InterposerControl.i2cLockObject);
                    }
                }
            }
            catch (System.Exception e)
            {
                _logger.Error("EXCEPTION in Ready Object: WriteStore {0}", e.Message);
            }
            DisposeClient(_client);
            return false;   // No State for name
        }

        /// <summary>
        /// Read a block of bytes from the FPGAs emulated EEPROM
        /// </summary>
        /// <param name="name"></param>
        /// <param name="offset">Read Offset</param>
        /// <param name="count">number of bytes to read</param>
        /// <returns></returns>
        public byte[] ReadStore(string name, int offset, int count)
        {
            TcpClient? _client = null;
            try
            {
                _client = GetNewClient();
                if (_client == null)
                {
                    _logger.Error("ERROR: Null Client in Ready Object:ReadStore");
                    return Array.Empty<byte>();   // No State for name
                }
                // Send Request to FPGA Application
                /// All lock calls (Ready, Info, Put and StorageDevice 
                /// need to be locked until the cmd response is finished
                /// which then causes another cmd to be sent. 
                /// We do this because  only afpwrapper.cpp in main() 
                /// only protects the cmd, not the response.  The response 
                /// to this cmd often includes Empty messages.
                bool _locked = false;
                try
                {
                    _locked = System.Threading.Monitor.TryEnter(InterposerControl.i2cLockObject, InterposerControl.I2C_LOCK_TIMEOUT_mS);
                    if (_locked)
                    {
                        string _request = string.Format("eeread {0} {1} {2}", name, offset, count);
                        byte[] _requestBytes = System.Text.Encoding.ASCII.GetBytes(_request);
                        _client.GetStream().Write(_requestBytes, 0, _requestBytes.Length);
                        // Get Response. Will throw exception for timeout
                        byte[] _response = new byte[1024];
                        // A long reply takes more than one read: read on to its closing bytes tag
                        // or the end of the stream.
                        string _reply = string.Empty;
                        int _count;
                        while (!_reply.Contains("</bytes>") && (_count = _client.GetStream().Read(_response, 0, _response.Length)) > 0)
                        {
                            _reply += System.Text.Encoding.ASCII.GetString(_response, 0, _count);
                        }
                        DisposeClient(_client);
                        // The reply must begin with the success tag. The byte values then follow,
                        // wrapped in bytes tags.
                        if (!_reply.StartsWith("<error> 0 </error>"))
                        {
                            return Array.Empty<byte>();
                        }

                        _reply = _reply.Replace("<error> 0 </error>", string.Empty);
                        _reply = _reply.Replace("<bytes>", string.Empty).Replace("</bytes>", string.Empty);

                        // After the tags are removed, the remaining text is split on whitespace
                        // into decimal tokens. For example "<error> 0 </error><bytes>10
                        // 20</bytes>" gives {10, 20}.
                        string[] _replyTokens = _reply.Split(new char[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        if (_replyTokens == null || _replyTokens.Length == 0)
                        {
                            return Array.Empty<byte>();
                        }

                        // The result length follows the reply, not the requested count, so callers
                        // may get fewer or more bytes than they asked for.
                        byte[] _result = new byte[_replyTokens.Length];
                        for (int i = 0; i < _replyTokens.Length; ++i)
                        {
                            // A token that is not a number from 0 to 255 throws here. The outer
                            // catch then logs it and returns an empty array.
                            _result[i] = Convert.ToByte(_replyTokens[i].Trim());
                        }

                        // parse out bytes
                        return _result;
                    }
                    else
                    {
                        _logger.Error("ERROR: ReadStore(): Could not get access to I2C bus.");
                        DisposeClient(_client);
                        return Array.Empty<byte>();   // No State for name
                    }
                }
                finally
                {   // always clear the lock no matter what.
                    if (_locked)
                    {
                        System.Threading.Monitor.Exit(InterposerControl.i2cLockObject);
                    }
                }
            }
            catch (System.Exception e)
            {
                _logger.Error("EXCEPTION in Ready Object: ReadStore {0}", e.Message);
            }
            DisposeClient(_client);
            return Array.Empty<byte>();   // No State for name
        }

        /// <summary>Instance of FENBENOLogger</summary>
        private static readonly FENBENOLogger _logger = FENBENOLogManager.GetCurrentClassLogger();
    }
}
