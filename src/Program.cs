/*
 * Drives an in-place update of an installed application. Main parses arguments into UpdateEnv,
 * opens the log, then either shows the update window or runs UpdateService.PerformUpdate headless,
 * and Terminate closes the log after a headless run. PerformDownload reads an XML file list from
 * the update host, fetches files from a shared cache, blob storage or the host into DownloadPath,
 * and writes the names it got to a list file. PerformUpdate stops the services and processes
 * running from ApplicationPath; ReplaceFiles then reads that list, backs up the old files and
 * copies the new ones, and the application is started. Static paths, IsCancelled, FormInstance and
 * the log writer are shared by these steps.
 */
using GARMEREL.Update.InstallArgs;
using GARMEREL.Update.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace GARMEREL.Update
{
    /// <summary>
    /// Every member is static, so one run of the process shares a single set of paths, flags,
    /// stopped-service names and log writer.
    /// </summary>
    class Program
    {
        #region Variaveis
        /// <summary>
        /// Tempo de espera para cada loop na verificação dos processos
        /// </summary>
        static int ProcessWaitTime = 5000;

        /// <summary>
        /// Stream utilizado para gravar o log de atualizações
        /// </summary>
        static Stream LogStream = null;

        /// <summary>
        /// Streamwritter utilizado para gravar o log de atualizações
        /// </summary>
        static StreamWriter LogWriter = null;

        /// <summary>
        /// Instância do formulário quando executado em modo GUI
        /// </summary>
        static FormUpdater FormInstance = null;

        /// <summary>
        /// Data/Hora do início da atualização
        /// </summary>
        static DateTime StartTime = DateTime.Now;

        /// <summary>
        /// Caminho temporário para extração dos arquivos de update 
        /// </summary>
        internal static string DownloadPath = null;

        /// <summary>
        /// Prog Id do Executável (EXE) ou Nome do Serviço (NT-SERVICE) que será executado após a atualização
        /// </summary>
        internal static string ApplicationId = null;

        /// <summary>
        /// Pasta de instalação da aplicação, onde serão atualizados os arquivos de update.
        /// </summary>
        internal static string ApplicationPath = null;

        /// <summary>
        /// Argumentos quando o executável (EXE) será executado após a atualização 
        /// </summary>
        internal static string[] ApplicationArgs = null;

        /// <summary>
        /// Gravar informações no LOG
        /// </summary>
        internal static bool LogEnabled = false;

        /// <summary>
        /// Indica que está instalando o RM 
        /// </summary>
        internal static bool IsInstall = false;

        /// <summary>
        /// Indica que o processo foi cancelado
        /// </summary>
        internal static bool IsCancelled = false;

        /// <summary>
        /// Representa a instancia do BlobHelper.
        /// </summary>
        private static BlobHelper _blobHelper = null;
        #endregion

        #region Initialization

        /// <summary>
        /// Nome do execultável da Atualização
        /// </summary>
        private const string UpdateProgramName = "RM.Update.exe";

        /// <summary>
        /// Nome do arquivo com a lista de arquivos que serão atualizados 
        /// </summary>
        private const string UpdateListFileName = "_filelist.dat";

        /// <summary>
        /// Lista de Serviços parados para atualizar
        /// </summary>
        static List<string> StoppedServices = new List<string>();


        /// <summary>
        /// Ponto de entrada principal do programa
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Registered first so that an exception escaping a handler on the UI thread during
            // Application.Run reaches Application_ThreadException and is logged, instead of
            // raising the default Windows Forms error dialog.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

            // Arguments are parsed into UpdateEnv before anything else because the install test,
            // the validity test and the logging below all read what it parsed.
            UpdateEnv.ParseArguments(args);
            // A non-empty host marks the run as an installation. An empty or null host means the
            // arguments must describe an existing installation to update.
            UpdateEnv.IsInstall = !string.IsNullOrEmpty(UpdateEnv.GetHost());

            // Called before any web request so that whatever service-point settings it applies are
            // already in effect for the list and file downloads.
            UpdateServerHandler.UpdateServicePointManager();

            // The log is opened before the validity check, so even a run with unusable arguments
            // leaves its initialization entry behind.
            UpdateLogger.InitializeLog();
            UpdateLogger.WriteInitializationLog();

            // Caso nao tenha passagem de parametro corrreta, não faz nada
            if (!UpdateEnv.IsInstall && !UpdateEnv.IsValid)
            {
                // Not an install and the arguments are incomplete: the log is closed and the
                // program exits without touching any file.
                UpdateLogger.TerminateLog();
                return;
            }

            // O Update Manager só é consultado na instalação, quando o host é conhecido
            if (UpdateEnv.IsInstall)
                UpdateEnv.IsUpdateManager = UpdateServerHandlerCore.IsActive();

            // Verifica se a aplicação pode interagir com o usuário (no Mono UserInteractive é sempre false: um DISPLAY definido também conta)
            if (Environment.UserInteractive || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // Both rendering calls must come before the first form is created;
                // SetCompatibleTextRenderingDefault throws InvalidOperationException once a window
                // exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Cria e abre a instância da tela de atualização
                Application.Run(UpdateEnv.Run());
            }
            else
                try { UpdateService.PerformUpdate(); }
                finally { Terminate(); }
        }

        /// <summary>
        /// Accepts a server certificate only when the TLS handshake reported no policy error at
        /// all. A name mismatch, an untrusted chain or a missing certificate each yield false,
        /// which refuses the connection when this serves as the validation callback.
        /// </summary>
        static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

        /// <summary>
        /// Does nothing unless an alias name was supplied. With an alias it writes a desktop link
        /// that starts the installed executable with an ALIASFILTER argument carrying that alias.
        /// </summary>
        static void CreateShortcut()
        {
            if (!string.IsNullOrEmpty(InstallArgsResolver.Default.GetAliasName()))
            {
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "RM.lnk");
                // The Windows Script Host shell is created through COM from its class id and cast
                // to the interop type; the shortcut object it returns exists only in memory until
                // Save writes it to disk.
                var shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
                IWshRuntimeLibrary.IWshShortcut shortcut = shell.CreateShortcut(shortcutPath) as IWshRuntimeLibrary.IWshShortcut;
                // Target and working directory both come from ApplicationPath, so that field must
                // be set first; a null path makes Path.Combine throw ArgumentNullException.
                shortcut.TargetPath = Path.Combine(ApplicationPath, "RM.exe");
                // For example, alias "X" gives the argument string "ALIASFILTER=X", the same form
                // ExecuteApplication appends when it starts the program.
                shortcut.Arguments = "ALIASFILTER=" + InstallArgsResolver.Default.GetAliasName();
                shortcut.WorkingDirectory = ApplicationPath;
                shortcut.Save();
            }
        }

        /// <summary>
        /// Finaliza a tarefa de atualização
        /// </summary>
        internal static void Terminate()
        {
            // The duration is measured from UpdateEnv.StartTime: a run that started at 10:00:00
            // and ends at 10:02:30 logs 00:02:30 followed by the fractional seconds.
            UpdateLogger.WriteTrace("TÉRMINO DA ATUALIZAÇÃO DO SISTEMA. DURAÇÃO: " + (DateTime.Now - UpdateEnv.StartTime).ToString());
            // Runs while the log is still open, so any trace written along the way can still reach
            // the log file.
            Win32.CreateShortcut();

            // Fecha o log se necessário
            UpdateLogger.TerminateLog();

            // Sem a tela não há o que fechar (e no Mono, sem um X-Server, Application.Exit falha)
            if (UpdateEnv.IsInteractive())
                Application.Exit();
        }
        #endregion

        #region "Download"

        /// <summary>
        /// Base Storage blob helper
        /// </summary>
        private static BlobHelper BlobHelper
        {
            get
            {
                // Created lazily, and only when the storage account, its key and the file
                // container resource are all non-empty; the instance is then reused. While any of
                // the three is empty the getter returns null and callers download from the update
                // host over HTTP instead. The config container resource is not part of this test.
                if (_blobHelper == null && !string.IsNullOrEmpty(Properties.Resources.InstallStorage) && !string.IsNullOrEmpty(Properties.Resources.InstallStorageKey) && !string.IsNullOrEmpty(Properties.Resources.InstallStorageContainer))
                {
                    // Only the account and key go to the constructor; container names are given
                    // per call, as GetBlob and ListBlobs do below.
                    _blobHelper = new BlobHelper(Properties.Resources.InstallStorage, Properties.Resources.InstallStorageKey);
                }

                return _blobHelper;
            }
        }

        /// <summary>
        /// Executa o download dos arquivos que serão atualizados
        /// </summary>
        internal static bool PerformDownload()
        {
            // Cancellation is checked before each network phase and after every file, so a cancel
            // ends the run at the next boundary instead of in the middle of writing a file.
            if (IsCancelled)
                return false;

            UpdateProgress(Properties.Resources.StrDownloadingFiles);

            WriteTrace("CARREGANDO LISTA DE ARQUIVOS PARA DOWNLOAD.");

            string fileListXml;
            // A fresh WebClient per request, routed through the system proxy and authenticating as
            // the logged-on user with their default network credentials.
            using (var client = new WebClient())
            {
                // The list is decoded as UTF-8 whatever the machine's default code page is, so
                // non-ASCII file names in the XML come through intact.
                client.Encoding = Encoding.UTF8;
                client.Proxy = WebRequest.GetSystemWebProxy();
                client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                try
                {
                    fileListXml = client.DownloadString($"{InstallArgsResolver.Default.GetHost()}/wsUpdate/LoadFileList/client");
                }
                catch (Exception ex)
                {
                    string errorMessage = ex.Message;
                    // When the server answered with an HTTP error carrying an "Error" header, that
                    // header text replaces the generic exception message shown to the user and
                    // logged.
                    if (ex is WebException webEx && webEx.Response != null && webEx.Response.Headers["Error"] != null)
                        errorMessage = webEx.Response.Headers["Error"];

                    // Error messages pass -1 for both step and maxSteps, while ordinary progress
                    // messages use the 0/0 defaults.
                    UpdateProgress($"{Properties.Resources.StrErrorDownloadingFileList}{Environment.NewLine}{Properties.Resources.StrCaptionError} {errorMessage}", -1, -1);
                    WriteTrace($"OCORREU UM ERRO CARREGANDO A LISTA DE ARQUIVOS PARA DOWNLOAD.\r\nERRO: {errorMessage}\r\n{ex.StackTrace}");
                    // Without the list nothing can be downloaded, so the whole download reports
                    // failure.
                    return false;
                }
            }

            if (IsCancelled)
                return false;

            // Stays null unless the host reports a cache folder; null turns the shared cache off
            // for every file in DownloadFile.
            string downloadCachePath = null;
            using (var client = new WebClient())
            {
                client.Proxy = WebRequest.GetSystemWebProxy();
                client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                try
                {
                    // A failure here is only logged with no early return: downloadCachePath stays
                    // null and each file is then fetched without the shared cache.
                    downloadCachePath = client.DownloadString($"{InstallArgsResolver.Default.GetHost()}/wsUpdate/GetDownloadCachePath");
                }
                catch (Exception ex)
                {
                    string errorMessage = ex.Message;
                    if (ex is WebException webEx && webEx.Response != null && webEx.Response.Headers["Error"] != null)
                        errorMessage = webEx.Response.Headers["Error"];

                    WriteTrace($"OCORREU UM ERRO CARREGANDO A LISTA DE ARQUIVOS PARA DOWNLOAD.\r\nERRO: {errorMessage}\r\n{ex.StackTrace}");
                }
            }

            XmlDocument fileListXmlDocument = new XmlDocument();
            try
            {
                // Malformed XML ends the download with false before any folder is created or any
                // file is fetched.
                fileListXmlDocument.LoadXml(fileListXml);
            }
            catch (Exception ex)
            {
                UpdateProgress($"{Properties.Resources.StrErrorProcessingFileList}{Environment.NewLine}{Properties.Resources.StrCaptionError} {ex.Message}", -1, -1);
                WriteTrace($"OCORREU UM ERRO PROCESSANDO A LISTA DE ARQUIVOS PARA DOWNLOAD.\r\nERRO: {ex.Message}\r\n{ex.StackTrace}");
                return false;
            }

            try
            {
                StringBuilder downloadedFiles = new StringBuilder();
                // DownloadPath must be set: Directory.Exists(null) is false and
                // CreateDirectory(null) throws ArgumentNullException, which the catch below turns
                // into a failed download.
                if (!Directory.Exists(DownloadPath))
                    Directory.CreateDirectory(DownloadPath);

                WriteTrace("INICIANDO DOWNLOAD DOS ARQUIVOS.");

                // nodeCount is the progress total and currentFileIndex the 0-based position passed
                // along with each file.
                int nodeCount = fileListXmlDocument.DocumentElement.ChildNodes.Count;
                int currentFileIndex = 0;
                foreach (XmlNode fileNode in fileListXmlDocument.DocumentElement.ChildNodes)
                {
                    // Each entry needs FilePath, Hash and Size elements. A missing element or a
                    // non-numeric Size throws, and the catch below fails the entire download, not
                    // just that file.
                    string filePath = fileNode["FilePath"].InnerText;
                    string fileHash = fileNode["Hash"].InnerText;
                    long fileSize = long.Parse(fileNode["Size"].InnerText);
                    // Only OK results enter the list, and a file already up to date also returns
                    // OK, so it is listed and copied again. Files that return Ignore (bad path, or
                    // given up after errors) are never copied by ReplaceFiles.
                    if (DownloadFile(downloadCachePath, filePath, fileHash, fileSize, currentFileIndex, nodeCount) == DialogResult.OK)
                        downloadedFiles.AppendLine(filePath);

                    currentFileIndex++;

                    if (IsCancelled)
                        return false;
                }

                // Extra files come from the config container only when blob storage is configured
                // and that resource is set. Their progress counter restarts at 0 with its own
                // total.
                if (BlobHelper != null && !string.IsNullOrEmpty(Properties.Resources.InstallStorageConfigContainer))
                {
                    var configList = BlobHelper.ListBlobs(Properties.Resources.InstallStorageConfigContainer);
                    nodeCount = configList.Count;

                    for (int i = 0; i < nodeCount; i++)
                    {
                        string filePath = configList[i];
                        // Config blobs get a null hash and size 0. That turns the cache off, and
                        // IsSameFile never matches a null hash, so every config blob is fetched
                        // again on each run.
                        if (DownloadFile(downloadCachePath, filePath, null, 0, i, nodeCount) == DialogResult.OK)
                            downloadedFiles.AppendLine(filePath);

                        if (IsCancelled)
                            return false;
                    }
                }

                // When nothing was obtained no new list file is written.
                if (downloadedFiles.Length > 0)
                {
                    // The list holds one relative path per line, the format ReplaceFiles reads
                    // back with File.ReadAllLines.
                    string downloadListPath = Path.Combine(DownloadPath, UpdateListFileName);
                    if (File.Exists(downloadListPath))
                        File.Delete(downloadListPath);

                    File.WriteAllText(downloadListPath, downloadedFiles.ToString());
                }

                // True even when some files were skipped; only an exception or a cancel yields
                // false.
                return true;
            }
            catch (Exception ex)
            {
                UpdateProgress($"{Properties.Resources.StrErrorDownloadFiles}{Environment.NewLine}{Properties.Resources.StrCaptionError} {ex.Message}", -1, -1);
                WriteTrace($"OCORREU UM ERRO FAZENDO O DOWNLOAD DOS ARQUIVOS DO SERVIDOR.\r\nERRO: {ex.Message}\r\n{ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Verifica se o caminho informado está contido na pasta base.
        /// </summary>
        private static bool IsPathInside(string basePath, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Verifica se o arquivo local e o arquivo em objectStorage é o mesmo.
        /// </summary>
        private static bool IsSameFile(long fileSize, string fileHash, string fileName)
        {
            // Decides whether a local file matches the list entry without downloading it: first by
            // byte length, then by a base64 MD5 of the content.
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    using (BufferedStream bufferedStream = new BufferedStream(stream, 2048))
                    {
                        long currentFileSize = stream.Length;
                        // If the sizes differ the hash is never computed, a cheap way out for
                        // files that have changed.
                        if (fileSize == currentFileSize)
                        {
                            // The whole file is hashed through the buffered stream and the base64
                            // digest is compared with the list's Hash value; any difference means
                            // the file must be fetched.
                            string currentFileHash = Convert.ToBase64String(md5.ComputeHash(bufferedStream));
                            if (string.Compare(fileHash, currentFileHash) == 0)
                                return true;
                        }
                    }
                }
            }
            // Also reached when fileHash is null, since no computed digest compares equal to null.
            return false;
        }

        /// <summary>
        /// Efetua o download do arquivo da memória
        /// </summary>
        private static DialogResult DownloadFile(string downloadCachePath, string filePath, string fileHash, long fileSize, int fileIndex, int fileCount)
        {
            #region Download do arquivo pelo cache compartilhado

            // The shared cache is used only when a cache folder was given, exists, and the entry
            // has a hash; config blobs, which have no hash, never touch it.
            bool cacheEnabled = !string.IsNullOrEmpty(downloadCachePath) && Directory.Exists(downloadCachePath) && fileHash != null;
            string localFileName = filePath;
            // Forward slashes from the server list become backslashes so the name works as a
            // Windows relative path, e.g. "bin/a.dll" becomes "bin\a.dll".
            while (localFileName.Contains("/"))
                localFileName = localFileName.Replace('/', '\\');

            string downloadCacheFilePath = null;

            if (cacheEnabled)
            {
                // The base64 hash is turned into uppercase hex without dashes for the cache file
                // name; bytes 00 01 0A give "00010A".
                string hash = BitConverter.ToString(Convert.FromBase64String(fileHash)).Replace("-", string.Empty);
                // With those bytes, "bin\a.dll" is cached as "bin\a.dll.00010A" under the cache
                // folder. A different hash gives a different name, so old versions never clash
                // with new ones. A hash that is not valid base64 throws here, outside the retry
                // loop, and fails the whole download.
                downloadCacheFilePath = Path.Combine(downloadCachePath, $"{localFileName}.{hash}");
            }

            // From here localFileName is the target path inside DownloadPath.
            localFileName = Path.Combine(DownloadPath, localFileName);

            // Rejects entries that climb out with ".." or are rooted paths, for which Path.Combine
            // returns the entry itself, e.g. "..\x.dll" or "C:\x.dll". Such files are logged and
            // skipped as Ignore.
            if (!IsPathInside(DownloadPath, localFileName) || (cacheEnabled && !IsPathInside(downloadCachePath, downloadCacheFilePath)))
            {
                WriteTrace($"CAMINHO DE ARQUIVO INVÁLIDO: {filePath}");
                return DialogResult.Ignore;
            }

            // An identical file already in DownloadPath counts as done without any network
            // traffic, so a rerun after an interrupted download picks up where it stopped.
            if (File.Exists(localFileName) && IsSameFile(fileSize, fileHash, localFileName))
                return DialogResult.OK;

            if (cacheEnabled)
            {
                if (File.Exists(downloadCacheFilePath))
                {
                    // A cache copy is used only after its size and hash are verified, so a stale
                    // or partly written cache entry is never copied into the download folder.
                    if (IsSameFile(fileSize, fileHash, downloadCacheFilePath))
                    {
                        UpdateProgress($"{Properties.Resources.StrDownloadingFile} {filePath}", fileIndex, fileCount);
                        try
                        {
                            // A failed copy is logged and control falls through to the server
                            // download below.
                            File.Copy(downloadCacheFilePath, localFileName, true);
                            return DialogResult.OK;
                        }
                        catch (Exception ex)
                        {
                            WriteTrace($"ERRO COPIANDO ARQUIVO A PARTIR DA PASTA DE CACHE DE DOWNLOAD: {filePath}");
                            WriteTrace($"ARQUIVO DO CACHE: {downloadCacheFilePath}");
                            WriteTrace($"{ex.GetType()}: {ex.Message}");
                        }
                    }
                    else
                    {
                        WriteTrace($"ARQUIVO DE CACHE DESATUALIZADO. BAIXANDO DO SERVIDOR DE ATUALIZAÇÃO: {downloadCacheFilePath}");
                    }
                }
                else
                {
                    WriteTrace($"ARQUIVO DE CACHE NÃO EXISTE. ELE SERÁ BAIXADO DO SERVIDOR DE ATUALIZAÇÃO: {downloadCacheFilePath}");
                }
            }
            else
            {
                WriteTrace($"PASTA DE CACHE DE DOWNLOAD NÃO INFORMADA OU NÃO EXISTE: {filePath}");
            }

            #endregion

            // Cache hits already reported their progress above; this reports the files that have
            // to be fetched.
            UpdateProgress($"{Properties.Resources.StrDownloadingFile} {filePath}", fileIndex, fileCount);

            // The retry budget matters only without a form; with a form the user decides each
            // time.
            int maxRetryCount = 3;
            while (true)
            {
                if (IsCancelled)
                    return DialogResult.Cancel;

                try
                {
                    byte[] result = null;
                    // Bytes from blob storage are written as they are, while files from the update
                    // host arrive gzip-compressed and go through Decompress first.
                    if (BlobHelper != null)
                    {
                        result = BlobHelper.GetBlob(Properties.Resources.InstallStorageContainer, filePath);
                    }
                    else
                    {
                        string remoteUrl = $"{InstallArgsResolver.Default.GetHost()}/wsUpdate/Download/{filePath}";

                        using (var client = new WebClient())
                        {
                            client.Proxy = WebRequest.GetSystemWebProxy();
                            client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                            result = Decompress(client.DownloadData(remoteUrl));
                        }
                    }

                    if (result != null && result.Length > 0)
                    {
                        // An existing file is deleted before writing. When there is no file yet,
                        // its parent folder is created, because the list may name subfolders that
                        // do not exist in DownloadPath.
                        if (File.Exists(localFileName))
                            File.Delete(localFileName);
                        else
                        {
                            string folderName = Path.GetDirectoryName(localFileName);
                            if (!Directory.Exists(folderName))
                                Directory.CreateDirectory(folderName);
                        }
                        File.WriteAllBytes(localFileName, result);

                        // A freshly downloaded file is copied into the shared cache under its
                        // hashed name so a later run can take it from there. A failure here is
                        // only logged and the download still counts as OK.
                        if (cacheEnabled)
                        {
                            try { File.Copy(localFileName, downloadCacheFilePath, true); }
                            catch (Exception ex)
                            {
                                WriteTrace($"ERRO AO COPIAR ARQUIVO BAIXADO PARA A PASTA DE CACHE DE DOWNLOAD: {filePath}");
                                WriteTrace($"ARQUIVO DO CACHE: {downloadCacheFilePath}");
                                WriteTrace($"{ex.GetType()}: {ex.Message}");
                            }
                        }
                    }

                    return DialogResult.OK;

                }
                catch (Exception ex)
                {
                    WriteTrace($"ERRO NO DOWNLOAD DO ARQUIVO: {filePath}");
                    WriteTrace($"{ex.GetType()}: {ex.Message}");

                    if (IsCancelled)
                        return DialogResult.Cancel;

                    // Sem formulário não exibe mensagens, apenas tenta novamente
                    if (FormInstance == null)
                    {
                        // The counter starts at 3 and is tested before it is decremented, so
                        // without a form a file gets four attempts (3, 2, 1 and 0 left) before it
                        // is skipped as Ignore.
                        if (maxRetryCount-- > 0)
                            continue;

                        return DialogResult.Ignore;
                    }

                    // Abort rethrows the error, which PerformDownload's catch turns into a failed
                    // download; Retry loops again; Ignore skips this file and moves on to the
                    // next.
                    DialogResult answer = MessageBox.Show(string.Format(Properties.Resources.StrDownloadError, filePath, ex.Message), Properties.Resources.StrErrorDialogCaption, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation);
                    if (answer == DialogResult.Abort)
                        throw ex;

                    if (answer == DialogResult.Retry)
                        continue;

                    return DialogResult.Ignore;
                }

            }
        }

        /// <summary>
        /// Criado para descompactar os arquivos comprimidos
        /// </summary>
        private static byte[] Decompress(byte[] data)
        {
            // The whole gzip payload is expanded in memory. Data that is not valid gzip throws
            // InvalidDataException, which DownloadFile's catch handles like any other download
            // error.
            using (var compressedStream = new MemoryStream(data))
            using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
            using (var resultStream = new MemoryStream())
            {
                zipStream.CopyTo(resultStream);
                return resultStream.ToArray();
            }
        }
        #endregion

        #region Validação e execução do update
        /// <summary>
        /// Executa as funcões para atualização
        /// Verifica se o usuario tem permiço escrita
        /// depois pararo os serviços 
        /// Verifica os arquivo ainda em execução
        /// realiza a atualização dos arquivos e executa o app
        /// e reinicia os serviços 
        /// </summary>
        internal static void PerformUpdate()
        {
            // The finally block restarts the recorded services whether the update succeeds,
            // returns early or throws.
            try
            {
                // With a form the user can fix the permissions and retry; without one, a single
                // failed check ends the update.
                while (!CheckWriteAccess(ApplicationPath))
                {
                    WriteTrace("ERRO! O USUÁRIO NÃO POSSUI PERMISSÃO DE ESCRITA NA PASTA DO RM!");
                    if (FormInstance == null || MessageBox.Show(Properties.Resources.StrInstallFolderWriteErro, Properties.Resources.StrErrorDialogCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) != DialogResult.Retry)
                        return;
                }

                // Short-circuit order: processes are only stopped once the service step returned
                // true, and files are only replaced once both stop steps did; a false from any
                // step skips the rest.
                if (StopAllServices(ApplicationPath) && StopAllProcess(ApplicationPath) && ReplaceFiles(DownloadPath, ApplicationPath))
                {
                    // The download folder is removed only after every step succeeded, so a failed
                    // update keeps the downloaded files for the next attempt.
                    Directory.Delete(DownloadPath, true);
                    // The application starts before the finally block restarts the services.
                    ExecuteApplication(ApplicationId, ApplicationArgs);
                }
            }
            finally
            {
                RestartServices();
            }
        }

        /// <summary>
        /// Verifica se o usuario possui permissão de escrita no diretorio
        /// </summary>
        private static bool CheckWriteAccess(string path)
        {
            // A folder that does not exist is created; if that works it counts as writable without
            // a separate write test.
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                try

                {
                    // Writes a probe file with a random name so no existing file is clobbered;
                    // DeleteOnClose removes it as soon as it is closed.
                    using (FileStream logStream = new FileStream(Path.Combine(path, Path.GetRandomFileName()), FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose))
                        logStream.Close();
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Log/Trace
        /// <summary>
        /// Inicializa o log de atualização
        /// </summary>
        private static void InitializeLog()
        {
            // Called before LogWriter is assigned, so this first message reaches only the Trace
            // listeners.
            WriteTrace("INICIALIZADO ARQUIVO DE LOG DE ATUALIZAÇÃO.");
            try
            {
                int maxRetryCount = 3;
                // The counter is tested before it is decremented (3, 2, 1), so the file is tried
                // three times.
                while (maxRetryCount-- > 0)
                {
                    try
                    {
                        // Append mode keeps the entries of earlier runs. The file lives in
                        // ApplicationPath; if that is null, Path.Combine throws
                        // ArgumentNullException, which is not an IOException and goes straight to
                        // the outer catch without retrying.
                        LogStream = new FileStream(Path.Combine(ApplicationPath, "_updatelog.txt"), FileMode.Append, FileAccess.Write);
                        LogWriter = new StreamWriter(LogStream, Encoding.UTF8);
                        // AutoFlush pushes each line to disk at once, so the log is complete up to
                        // the last entry even if the process ends abruptly.
                        LogWriter.AutoFlush = true;
                        break;
                    }
                    catch (IOException)
                    {
                        // An IOException such as a file locked by another process waits
                        // ProcessWaitTime (5 s) and tries again. After the third failure LogWriter
                        // stays null and messages go only to Trace.
                        Thread.Sleep(ProcessWaitTime);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTrace("OCORREU UM ERRO ACESSANDO O ARQUIVO DE LOG DE ATUALIZAÇÃO.");
                WriteTrace($"{ex.GetType()}: {ex.Message}");
            }
        }

        /// <summary>
        /// Tratamento de todos os erros quando não definido no código
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Only logs the exception type and message; the message loop keeps running afterwards.
            WriteTrace("OCORREU UM ERRO NA THREAD DO ATUALIZADOR.");
            WriteTrace($"{e.Exception.GetType().Name}: {e.Exception.Message}");
        }

        /// <summary>
        /// Escreve a mensagem nos Traces da aplicação e log de atualização
        /// </summary>
        private static void WriteTrace(string message)
        {
            // Each line is stamped with the local time as day/month/year and 24-hour time,
            // followed by " - " and the message.
            string text = $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - {message}";
            Trace.WriteLine(text);

            // Locked because ReplaceFiles calls WriteTrace from several threads at once and a
            // StreamWriter is not thread-safe.
            if (LogWriter != null)
                lock (LogWriter)
                    LogWriter.WriteLine(text);
        }

        /// <summary>
        /// Atualiza o progresso de alguma rotina de atualização
        /// </summary>
        private static void UpdateProgress(string message, int step = 0, int maxSteps = 0)
        {
            // Every progress message is also traced; the form is updated only in GUI mode, where
            // FormInstance is set.
            WriteTrace(message);
            if (FormInstance != null)
                FormInstance.UpdateProgress(message, step, maxSteps);
        }
        #endregion

        #region "Parâmetros"
        /// <summary>
        /// Processa os dados passados por parametro
        /// </summary>
        private static bool ParseArguments(string[] args)
        {
            foreach (string arg in args)
            {
                // Only the first '=' splits name from value, so values may contain '=':
                // "ARGS=YQ==" keeps "YQ==" whole.
                int idx = arg.IndexOf('=');
                // An idx of 0 or -1 skips arguments that start with '=' or have none.
                if (idx > 0)
                {
                    string argName = arg.Substring(0, idx);
                    // One leading '/' or '-' is dropped, so "/APPPATH=C:\App", "-apppath=C:\App"
                    // and "APPPATH=C:\App" all set ApplicationPath.
                    if (argName.StartsWith("/") || argName.StartsWith("-"))
                        argName = argName.Substring(1);

                    string argValue = arg.Substring(idx + 1);
                    // Empty values are ignored, so "TEMP=" leaves DownloadPath unchanged.
                    if (!string.IsNullOrEmpty(argValue))
                    {
                        // Names are matched case-insensitively, unknown names are ignored, and a
                        // name given twice keeps its last value.
                        switch (argName.ToUpper())
                        {
                            case "TEMP":
                                DownloadPath = argValue;
                                break;
                            case "APPID":
                                ApplicationId = argValue;
                                break;
                            case "APPPATH":
                                ApplicationPath = argValue;
                                break;
                            case "ARGS":
                                // The value is base64 of UTF-8 text split on '|': "YXxi" decodes
                                // to "a|b" and gives the arguments "a" and "b". A bad value is
                                // logged and leaves ApplicationArgs unchanged.
                                try { ApplicationArgs = Encoding.UTF8.GetString(Convert.FromBase64String(argValue)).Split('|'); }
                                catch (Exception ex)
                                {
                                    WriteTrace("OCORREU UM ERRO CONVERTENDO OS ARGUMENTOS DA LINHA DE COMANDO.");
                                    WriteTrace($"{ex.GetType()}: {ex.Message}");
                                }
                                break;
                            case "LOG":
                                // Only "true" in any letter case enables logging; every other
                                // value sets it to false.
                                LogEnabled = (string.Compare(argValue, "true", true) == 0);
                                break;
                        }
                    }
                }
            }
            // Valid only when the application id, the application path and the temp folder were
            // all given; ARGS and LOG are optional.
            return (!string.IsNullOrEmpty(ApplicationId) && !string.IsNullOrEmpty(ApplicationPath) && !string.IsNullOrEmpty(DownloadPath));
        }
        #endregion

        #region "Serviços"
        /// <summary>
        /// Re-inicia os serviços que foram parados
        /// </summary>
        private static void RestartServices()
        {
            WriteTrace("REINICIANDO O SERVIÇOS... COUNT: " + StoppedServices.Count.ToString());
            // Walks the names StopAllServices recorded, in the order they were stopped.
            foreach (string serviceName in StoppedServices)
            {
                // A cancel returns at once without clearing the list, so the remaining names stay
                // recorded.
                if (IsCancelled) return;
                try
                {
                    // A service is started only if it is Stopped right now; one still stopping or
                    // already started again by something else is left alone.
                    using (ServiceController controller = new ServiceController(serviceName))
                        if (controller.Status == ServiceControllerStatus.Stopped)
                        {
                            WriteTrace("REINICIANDO O SERVIÇO: " + serviceName);
                            controller.Start();
                        }
                }
                catch (Exception ex)
                {
                    // A failure to start one service is logged and the loop moves on to the next.
                    WriteTrace("OCORREU UM REINIANDO O SERVIÇO: " + serviceName);
                    WriteTrace($"{ex.GetType()}: {ex.Message}");
                }
            }
            // Cleared so that a second call does not start the same services again.
            StoppedServices.Clear();
        }

        /// <summary>
        /// Libera a lista de serviços
        /// </summary>
        private static void FreeServiceList(ServiceController[] serviceList)
        {
            // Releases the handle held by each controller; the objects cannot be used after this.
            foreach (ServiceController service in serviceList)
                service.Dispose();
        }

        /// <summary>
        /// Verifica quais serviços estão rodando na instalação e para os mesmos
        /// </summary>
        private static bool StopAllServices(string applicationPath)
        {
            if (IsCancelled)
                return false;

            // Services are handled before processes so that a service's executable is not killed
            // as a plain process.
            UpdateProgress(Properties.Resources.StrWaitingServices);
            try
            {
                var servicesRunning = GetRunningServices(applicationPath);
                if (servicesRunning.Length > 0)
                {
                    // The first list is only a probe: it is disposed and, after a ProcessWaitTime
                    // grace period (5 s), the services are queried again so that ones shutting
                    // down on their own are not stopped by force.
                    FreeServiceList(servicesRunning);
                    Thread.Sleep(ProcessWaitTime);

                    if (IsCancelled)
                        return false;

                    servicesRunning = GetRunningServices(applicationPath);
                    if (servicesRunning.Length > 0)
                    {
                        try
                        {
                            foreach (ServiceController service in servicesRunning)
                            {
                                if (IsCancelled)
                                    return false;

                                // Each still-running service is asked to stop. The name is
                                // recorded once the request succeeds so RestartServices can start
                                // it again; a failed request is only logged.
                                if (service.Status != ServiceControllerStatus.Stopped)
                                {

                                    UpdateProgress($"{Properties.Resources.StrStoppingService} '{service.DisplayName}'...");
                                    try
                                    {
                                        service.Stop();
                                        if (!StoppedServices.Contains(service.ServiceName))
                                            StoppedServices.Add(service.ServiceName);
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteTrace($"OCORREU UM ERRO PARANDO O SERVIÇO: {service.DisplayName}");
                                        WriteTrace($"{ex.GetType()}: {ex.Message}");
                                    }
                                }

                                // Refresh is needed because ServiceController caches Status from
                                // the last query.
                                service.Refresh();
                                int waitTime = 0;
                                // Polls in 1 s steps while the service is StopPending, for at most
                                // 6 × 5000 = 30000 ms per service, or until a cancel.
                                while (service.Status == ServiceControllerStatus.StopPending && waitTime < 6 * ProcessWaitTime && !IsCancelled)
                                {
                                    WriteTrace("AGUARDO A INTERRUPÇÃO DO SERVIÇO: " + service.DisplayName);
                                    Thread.Sleep(1000);
                                    waitTime += 1000;
                                    service.Refresh();
                                }
                            }
                        }
                        finally { FreeServiceList(servicesRunning); }
                    }
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception, for instance from a null applicationPath reaching
                // GetRunningServices, is logged and turns into false.
                WriteTrace("OCORREU UM ERRO AO TENTAR PARAR OS APLICATIVOS!");
                WriteTrace($"{ex.GetType()}: {ex.Message}");
                return false;
            }

            // True even when a service could not be stopped or is still stopping; only cancels and
            // unexpected exceptions return false.
            return true;
        }

        /// <summary>
        /// Obtém a lista de serviços que estão rodando na instalação
        /// </summary>
        private static ServiceController[] GetRunningServices(string applicationPath)
        {

            #region "Trata o caminho da instalação"
            // A trailing separator is added so "C:\App" only matches folders at or below "C:\App\"
            // and not "C:\App2\". A null path throws here, outside the try.
            string fullPath = applicationPath;
            if (!applicationPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullPath = fullPath + Path.DirectorySeparatorChar.ToString();
            #endregion

            List<ServiceController> serviceInPath = new List<ServiceController>();


            try
            {
                // percorre todos os serviços do windows buscando os que estão rodando no caminho da instalação atual
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service");
                // Queries WMI for every installed service, whatever its state; state is filtered
                // further down.
                foreach (ManagementObject service in searcher.Get())
                {
                    string serviceName = Convert.ToString(service["Name"]);
                    try
                    {
                        string servicePath = Convert.ToString(service["PathName"]);
                        // A quoted image path such as "\"C:\App\svc.exe\" -run" is reduced to
                        // C:\App\svc.exe. An unquoted path is used exactly as it stands.
                        if (servicePath.StartsWith("\""))
                        {
                            int idx = servicePath.IndexOf("\"", 1);
                            if (idx >= 0)
                                servicePath = servicePath.Substring(1, idx - 1);
                        }
                        if (!string.IsNullOrEmpty(servicePath))
                        {
                            string dir = Path.GetDirectoryName(servicePath);
                            string file = Path.GetFileName(servicePath);
                            // Keeps services whose executable sits in the install folder or below
                            // it, except those run by the updater's own executable.
                            if ((dir + Path.DirectorySeparatorChar).StartsWith(fullPath, StringComparison.CurrentCultureIgnoreCase) && !string.Equals(file, UpdateProgramName, StringComparison.OrdinalIgnoreCase))
                            {
                                ServiceController sc = new ServiceController(serviceName);
                                // Services that are already stopped are not returned, so they are
                                // neither stopped nor restarted later.
                                if (sc.Status != ServiceControllerStatus.Stopped)
                                    serviceInPath.Add(sc);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error on one service only skips that service; the remaining rows are
                        // still checked.
                        WriteTrace($"OCORREU UM ERRO NA VERIFICAÇÃO DO SERVIÇO: {serviceName}");
                        WriteTrace($"{ex.GetType()}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // If the query itself fails, the services found so far are returned, possibly
                // none.
                WriteTrace("OCORREU UM ERRO NA VERIFICAÇÃO DOS SERVIÇOS ATIVOS.");
                WriteTrace($"{ex.GetType()}: {ex.Message}");
            }
            return serviceInPath.ToArray();
        }
        #endregion

        #region "Processos"
        /// <summary>
        /// Verifica quais processos estão rodando na instalação e para os mesmos
        /// </summary>
        private static bool StopAllProcess(string applicationPath)
        {
            if (IsCancelled)
                return false;

            // Runs after StopAllServices, so processes left are ones started outside the service
            // controller.
            UpdateProgress(Properties.Resources.StrWaitingApplications);
            try
            {
                // A first scan followed by a ProcessWaitTime pause (5 s) gives programs that are
                // already closing the chance to exit on their own.
                Process[] processRunning = GetRunningProcess(applicationPath);
                if (processRunning.Length > 0)
                {
                    // Espera um pouco para ver se o aplicativo fecha sozinho
                    Thread.Sleep(ProcessWaitTime);

                    if(IsCancelled)
                        return false;

                    processRunning = GetRunningProcess(applicationPath);

                    // maxRetry counts passes: it starts at 3 and drops by one at the end of each
                    // pass.
                    int maxRetry = 3;
                    while (processRunning.Length > 0)
                    {
                        // The list is rescanned at the start of every pass, so the loop ends as
                        // soon as one scan finds nothing left.
                        processRunning = GetRunningProcess(applicationPath);

                        // Ainda em execução depois do Kill
                        if (processRunning.Length > 0 && maxRetry < 0)
                        {
                            // Reached on the pass after the Kill pass (maxRetry is -1) when
                            // processes still remain; the update then stops before any file is
                            // replaced.
                            WriteTrace($"NÃO FOI POSSÍVEL PARAR OS PROCESSOS DA PASTA: {applicationPath}");
                            return false;
                        }

                        if (processRunning.Length > 0)
                        {
                            foreach (Process process in processRunning)
                            {
                                if (IsCancelled)
                                    return false;

                                if (!process.HasExited)
                                {
                                    UpdateProgress($"{Properties.Resources.StrStoppingApplication} '{process.ProcessName}'...");
                                    try
                                    {
                                        // CloseMainWindow asks a windowed program to close the way
                                        // a user would, letting it save and shut down normally.
                                        if (process.MainWindowHandle != IntPtr.Zero)
                                            process.CloseMainWindow();

                                        // Process.Close only releases this Process object's
                                        // resources; the process itself is ended by force only
                                        // through Kill. Passes with maxRetry 3, 2 and 1 take the
                                        // first branch, 0 kills, and -1 gives up above.
                                        if (maxRetry > 0)
                                            process.Close();
                                        else
                                            process.Kill();
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteTrace($"OCORREU UM ERRO PARANDO O PROCESSO: {process.ProcessName}");
                                        WriteTrace($"{ex.GetType()}: {ex.Message}");
                                    }
                                }
                            }
                        }

                        // Waits ProcessWaitTime before the next scan only while something was
                        // still found.
                        if (processRunning.Length > 0)
                            Thread.Sleep(ProcessWaitTime);

                        maxRetry--;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTrace("OCORREU UM ERRO AO TENTAR PARAR OS APLICATIVOS!");
                WriteTrace($"{ex.GetType()}: {ex.Message}");
                return false;
            }
            // True when no process from the install folder is left, or none was found at the
            // start.
            return true;
        }

        /// <summary>
        /// Retorna a lista de processos que estão rodando
        /// </summary>
        private static Process[] GetRunningProcess(string applicationPath)
        {
            #region "Trata o caminho da instalação"

            string fullPath = applicationPath;

            // Same trailing-separator rule as GetRunningServices, so "C:\App" does not match
            // processes in "C:\App2".
            if (!applicationPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullPath = fullPath + Path.DirectorySeparatorChar.ToString();
            #endregion

            List<Process> processInPath = new List<Process>();


            // percorre todos os processos em execução, buscando os que estão no mesmo caminho da instalação
            foreach (Process process in Process.GetProcesses())
            {

                try
                {
                    string processFileName = null;
                    // Modules[0] is the main module, whose FileName is the executable path.
                    // Reading modules of processes owned by others, or of a different bitness, can
                    // throw; the catch below then skips that process.
                    if (process.Modules.Count > 0)
                        processFileName = process.Modules[0].FileName;

                    if (!process.HasExited && !string.IsNullOrEmpty(processFileName))
                    {
                        string dir = Path.GetDirectoryName(processFileName);
                        string file = Path.GetFileName(processFileName);
                        // Keeps processes whose executable is in the install folder or below it,
                        // except the updater's own executable.
                        if ((dir + Path.DirectorySeparatorChar).StartsWith(fullPath, StringComparison.CurrentCultureIgnoreCase) && !string.Equals(file, UpdateProgramName, StringComparison.OrdinalIgnoreCase))
                           processInPath.Add(process);
                    }
                }
                catch
                {
                    // Deu erro é porque não existe mais o processo (fechou entre a chamada do GetProcesses e esse bloco)
                }
            }

            // The Process objects are handed to the caller, which reads HasExited and ProcessName
            // and may close or kill them.
            return processInPath.ToArray();
        }
        #endregion

        #region "Atualização"
        /// <summary>
        /// Troca os arquivos antigos pelos arquivos novos
        /// </summary>
        private static bool ReplaceFiles(string downloadPath, string applicationPath)
        {
            try
            {
                if (IsCancelled)
                    return false;

                // Install and update runs differ only in the progress texts shown.
                if (IsInstall)
                    UpdateProgress(Properties.Resources.StrInstallingFiles);
                else
                    UpdateProgress(Properties.Resources.StrUpdatingFiles);

                string downloadListPath = Path.Combine(downloadPath, UpdateListFileName);
                // Without a list file no file is touched and the method returns true unless
                // cancelled.
                if (File.Exists(downloadListPath))
                {
                    // The backup folder under the install folder is deleted and recreated empty on
                    // each run, so it only holds the files this run replaced.
                    string backupPath = Path.Combine(applicationPath, "UPDATE_LastVersion");
                    if (Directory.Exists(backupPath))
                    {
                        Directory.Delete(backupPath, true);
                    }
                    Directory.CreateDirectory(backupPath);
                    

                    string[] filesList = File.ReadAllLines(downloadListPath);
                    int fileCount = filesList.Length;
                    int fileIndex = 0;

                    // Up to ten files are handled at once. The state shared between workers is
                    // fileIndex, updated with Interlocked, and the log writer, guarded by its lock
                    // in WriteTrace.
                    Parallel.ForEach(filesList, new ParallelOptions { MaxDegreeOfParallelism = 10 }, filePath =>
                    {
                        if (IsCancelled)
                            return;

                        // Same budget as in DownloadFile: without a form a file gets four attempts
                        // before it is given up.
                        int maxRetryCount = 3;
                        while (true)
                        {
                            try
                            {
                                // The updater's own executable is skipped, since it is the program
                                // that is running.
                                if (string.Compare(Path.GetFileName(filePath), UpdateProgramName, true) != 0)
                                {
                                    string sourceFile = Path.Combine(downloadPath, filePath);
                                    // Source, destination and backup must each stay inside their
                                    // base folder. An entry with ".." or a rooted path is only
                                    // logged and counted as done.
                                    if (!IsPathInside(downloadPath, sourceFile) || !IsPathInside(applicationPath, Path.Combine(applicationPath, filePath)) || !IsPathInside(backupPath, Path.Combine(backupPath, filePath)))
                                    {
                                        WriteTrace($"CAMINHO DE ARQUIVO INVÁLIDO: {filePath}");
                                    }
                                    else if (!File.Exists(sourceFile))
                                    {
                                        WriteTrace($"ARQUIVO NÃO ENCONTRADO: {sourceFile}");
                                    }
                                    else
                                    {
                                        if (IsInstall)
                                            UpdateProgress($"{Properties.Resources.StrInstallingFile} {filePath}", fileIndex, fileCount);
                                        else
                                            UpdateProgress($"{Properties.Resources.StrUpdatingFile} {filePath}", fileIndex, fileCount);

                                        string destinationFile = Path.Combine(applicationPath, filePath);
                                        string destinationFileBackup = Path.Combine(backupPath, filePath);


                                        // The old file is moved, not copied, into the backup
                                        // folder. This frees the destination name and leaves a
                                        // copy to restore if writing the new file fails.
                                        if (File.Exists(destinationFile))
                                        {
                                            string backupFolder = Path.GetDirectoryName(destinationFileBackup);
                                            if (!Directory.Exists(backupFolder))
                                                Directory.CreateDirectory(backupFolder);

                                            try
                                            {
                                                if (File.Exists(destinationFileBackup))
                                                    File.Delete(destinationFileBackup);
                                                File.Move(destinationFile, destinationFileBackup);
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteTrace($"OCORREU UM ERRO AO CRIAR BACKUP DE: {destinationFile} || EM: {destinationFileBackup}");
                                                WriteTrace($"{ex.GetType()}: {ex.Message}");
                                                // A backup failure becomes an exception for the
                                                // per-file handler below, which retries or asks the
                                                // user; the new file is not copied while the old one
                                                // could not be moved aside.
                                                throw new Exception($"OCORREU UM ERRO AO CRIAR BACKUP - {ex.Message}{Environment.NewLine}");
                                            }
                                        }

                                        try
                                        {
                                            // Garante que a pasta exista para copiar o arquivo
                                            string destinationFolder = Path.GetDirectoryName(destinationFile);
                                            // New files may live in folders that do not exist in
                                            // the installation yet.
                                            if (!Directory.Exists(destinationFolder))
                                                Directory.CreateDirectory(destinationFolder);

                                            File.Copy(sourceFile, destinationFile, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            WriteTrace($"OCORREU UM ERRO COPIANDO O ARQUIVO DE: {sourceFile} || PARA: {destinationFile}");
                                            WriteTrace($"{ex.GetType()}: {ex.Message}");
                                            try
                                            {
                                                // On a failed copy the backup is moved back so the
                                                // installation keeps its old file, then the error is
                                                // rethrown to the retry handler.
                                                if (File.Exists(destinationFileBackup))
                                                    File.Move(destinationFileBackup, destinationFile);
                                            }
                                            catch (Exception ex2)
                                            {
                                                WriteTrace($"OCORREU UM ERRO AO RESTAURAR O BACKUP DE: {destinationFileBackup} || PARA: {destinationFile}");
                                                WriteTrace($"{ex2.GetType()}: {ex2.Message}");
                                            }

                                            throw;
                                        }

                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteTrace($"OCORREU UM ERRO ATUALIZANDO O ARQUIVO: {filePath}");
                                WriteTrace($"{ex.GetType()}: {ex.Message}");

                                if (IsCancelled)
                                    return;

                                // Sem formulário não exibe mensagens, apenas tenta novamente
                                if (FormInstance == null)
                                {
                                    // After four failed attempts the file is given up with
                                    // whatever state it was left in, and the other files carry on.
                                    if (maxRetryCount-- > 0)
                                        continue;

                                    break;
                                }

                                DialogResult answer = MessageBox.Show(string.Format(Properties.Resources.StrFileUpdateError, filePath, ex.Message), Properties.Resources.StrErrorDialogCaption, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation);
                                // Abort escapes the lambda; Parallel.ForEach wraps it in an
                                // AggregateException, which the catch below turns into false.
                                if (answer == DialogResult.Abort)
                                    throw ex;

                                if (answer == DialogResult.Retry)
                                    continue;
                            }

                            // Both success and a user's Ignore leave the retry loop here.
                            break;
                        }

                        // Counted whether the file was replaced, skipped or given up, so the
                        // progress total can be reached.
                        Interlocked.Increment(ref fileIndex);
                    });
                }
            }
            catch (AggregateException ae)
            {
                // Each inner exception, one per worker that threw, is logged by message before the
                // method fails.
                WriteTrace("Iniciando log de Aggregate Exception: " + ae.Message);
                if (ae.InnerExceptions != null)
                {
                    foreach (var innerException in ae.InnerExceptions)
                    {
                        WriteTrace(innerException.Message);
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                WriteTrace("Erro geral em Replace Files " + e.Message);
                return false;
            }


            // A cancel during the loop makes this false even after files were copied, so
            // PerformUpdate keeps the download folder and does not start the application.
            return (!IsCancelled);
        }
        #endregion

        #region "Execução"
        /// <summary>
        /// Executa a aplicação que foi atualizada
        /// </summary>
        private static void ExecuteApplication(string applicationId, string[] applicationArgs)
        {
            if (IsCancelled)
                return;

            if (IsInstall)
                UpdateProgress(Properties.Resources.StrTerminatingInstall);
            else
                UpdateProgress(Properties.Resources.StrTerminatingUpdate);

            try
            {
                // An id that names an existing file is started as a program; anything else is
                // taken as a service name.
                if (File.Exists(applicationId))
                {
                    if (!string.IsNullOrEmpty(InstallArgsResolver.Default.GetAliasName()))
                    {
                        if (applicationArgs == null) applicationArgs = new string[0];
                        Array.Resize(ref applicationArgs, applicationArgs.Length + 1);
                        // The alias is appended as one more argument: ["X=1"] with alias "Y"
                        // becomes ["X=1", "ALIASFILTER=Y"].
                        applicationArgs[applicationArgs.Length - 1] = $"ALIASFILTER={InstallArgsResolver.Default.GetAliasName()}";
                    }

                    // With no arguments at all the program gets only the canUpdateFastClientHash
                    // flag.
                    if (applicationArgs == null || applicationArgs.Length == 0)

                        Process.Start(applicationId, "canUpdateFastClientHash=true");
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        if (applicationArgs != null && applicationArgs.Length > 0)
                        {
                            foreach (string str in applicationArgs)
                            {
                                if (sb.Length > 0)
                                    sb.Append(" ");
                                sb.Append(str);
                            }
                        }
                        // Arguments are joined with single spaces and the flag is appended unless
                        // it is already there: ["X=1", "ALIASFILTER=Y"] gives "X=1 ALIASFILTER=Y
                        // canUpdateFastClientHash=true".
                        Process.Start(applicationId, sb.ToString().Contains("canUpdateFastClientHash=true") ? sb.ToString() : $"{sb} canUpdateFastClientHash=true");
                    }
                }
                else
                {
                    // The service is started only if it is stopped; any arguments are passed to
                    // its start call, and a running service is left as it is.
                    using (ServiceController controller = new ServiceController(applicationId))
                        if (controller.Status == ServiceControllerStatus.Stopped)
                        {
                            if (applicationArgs != null && applicationArgs.Length > 0)
                                controller.Start(applicationArgs);
                            else
                                controller.Start();
                        }
                }
            }
            catch (Exception ex)
            {
                // A launch failure is only logged; the update itself has already finished by this
                // point.
                WriteTrace("OCORREU UM ERRO INICIANDO A APLICAÇÃO.");
                WriteTrace($"{ex.GetType()}: {ex.Message}");
            }
        }
        #endregion

        #region "Gerar custom url e Atualizar IE"
        /// <summary>
        /// Registers a per-user URL protocol whose links open the installed executable with the
        /// link as its argument, and sets the browser emulation value for that executable. Any
        /// failure is swallowed, so this never stops the caller.
        /// </summary>
        internal static void CreateCustomURL(string applicationPath)
        {
            //Cria customurl para o programa
            string custom = Path.Combine(applicationPath, "RM.exe");
            try
            {
                //Adiciona os registros da aplicação
                RegistryKey CurrentUserKey = Registry.CurrentUser;

                // Each key is opened writable or created if missing; CreateSubKey also creates any
                // missing parent keys.
                RegistryKey CurKey = CurrentUserKey.OpenSubKey(@"SOFTWARE\Classes\RMExe", true);
                if (CurKey == null)
                    CurKey = CurrentUserKey.CreateSubKey(@"SOFTWARE\Classes\RMExe");

                // A default value plus an empty "URL Protocol" value is what makes Windows treat
                // the key as a URL protocol handler.
                CurKey.SetValue("", "URL:RMExe Protocol");
                CurKey.SetValue("URL Protocol", "");

                CurKey = CurrentUserKey.OpenSubKey(@"SOFTWARE\Classes\RMExe\DefaultIcon", true);
                if (CurKey == null)
                    CurKey = CurrentUserKey.CreateSubKey(@"SOFTWARE\Classes\RMExe\DefaultIcon");

                // The executable itself serves as the protocol's icon.
                CurKey.SetValue("", custom);

                CurKey = CurrentUserKey.OpenSubKey(@"SOFTWARE\Classes\RMExe\shell\open\command", true);
                if (CurKey == null)
                    CurKey = CurrentUserKey.CreateSubKey(@"SOFTWARE\Classes\RMExe\shell\open\command");

                // The command line is the quoted executable followed by "%1", which Windows
                // replaces with the clicked link, e.g. "C:\App\x.exe" "scheme:abc".
                CurKey.SetValue("", string.Format("\"{0}\" \"%1\"", custom));

                // Se for 64 bits cria para os programas da 32 ou 16 bits que acessarem a mesma pasta
                if (CurrentUserKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Classes") != null)
                {
                    // The 32-bit view is written only when a Wow6432Node\Classes key already
                    // exists under the current user.
                    CurKey = CurrentUserKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Classes\RMExe", true);
                    if (CurKey == null)
                        CurKey = CurrentUserKey.CreateSubKey(@"SOFTWARE\Wow6432Node\Classes\RMExe");

                    CurKey.SetValue("", "URL: Protocol handled by CustomURL");
                    CurKey.SetValue("URL Protocol", "");
                    // Unlike the 64-bit view, this branch also stores the executable path in a
                    // CustomUrlApplication value.
                    CurKey.SetValue("CustomUrlApplication", custom);

                    CurKey = CurrentUserKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Classes\RMExe\DefaultIcon", true);
                    if (CurKey == null)
                        CurKey = CurrentUserKey.CreateSubKey(@"SOFTWARE\Wow6432Node\Classes\RMExe\DefaultIcon");

                    CurKey.SetValue("", custom);

                    CurKey = CurrentUserKey.OpenSubKey(@"SOFTWARE\Wow6432Node\Classes\RMExe\shell\open\command", true);
                    if (CurKey == null)
                        CurKey = CurrentUserKey.CreateSubKey(@"SOFTWARE\Wow6432Node\Classes\RMExe\shell\open\command");

                    // In the 32-bit view the command runs CustomURL.exe, by name only, with the
                    // clicked link as its argument.
                    CurKey.SetValue("", "CustomURL.exe \"%1\"");
                }

                // Coloca emulation do IE para versão 11
                var ieKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION\", true);
                // This key is under HKEY_LOCAL_MACHINE. Without administrator rights the writable
                // open throws, and if the key is missing ieKey is null and SetValue throws; in
                // both cases the empty catch swallows the error, and the per-user entries written
                // above remain in place.
                ieKey.SetValue("RM.exe", 11000, RegistryValueKind.DWord);
            }
            catch { }
        }

        #endregion
    }
}
