/*
 * Updates an installed application in place: it checks that a fastosapi folder sits next to the
 * executable, finds the install directory from a Path.dat file or else from the registry, kills
 * the application's processes, copies the update folder recursively over the install directory,
 * then creates or resets a local Windows user for each VM folder under data\cvm and starts the
 * Windows service. The install path lives in the static FastOSAPISetupPath field, which Main must
 * fill before UpdateVNCPWD reads it. Any failure before the copy finishes ends the run after a key
 * press.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.DirectoryServices;
using Microsoft.Win32;
using System.Web;
using System.Web.Security;
namespace Update
{
    class Program
    {
        /// <summary>
        /// 当前路径
        /// </summary>
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Empty until Main reads it; an empty value after lookup stops the update.
        /// </summary>
        static string FastOSAPISetupPath = "";

        /// <summary>
        /// 复制文件（文件夹）
        /// </summary>
        /// <param name="sourceFolder">源路径</param>
        /// <param name="destFolder">目标路径</param>
        public static int Copy(string sourceFolder, string destFolder)
        {
            // Returns 1 on success and -1 on the first failure, whether an exception here or a -1
            // from a nested call, so files already copied stay in place.
            try
            {
                //如果目标路径不存在,则创建目标路径
                if (!System.IO.Directory.Exists(destFolder))
                {
                    System.IO.Directory.CreateDirectory(destFolder);
                }

                //得到原文件根目录下的所有文件
                string[] files = System.IO.Directory.GetFiles(sourceFolder);
                // Files go before subfolders and overwrite same-named targets; destination files
                // with no source counterpart are left untouched.
                foreach (string file in files)
                {
                    //取得文件名
                    string name = System.IO.Path.GetFileName(file);
                    //拼接出目标文件地址
                    string dest = System.IO.Path.Combine(destFolder, name);
                    //复制文件，true表示可以覆盖同名文件。这行就是核心了，复制文件啊复制文件
                    System.IO.File.Copy(file, dest, true);
                }

                //得到原文件根目录下的所有文件夹
                string[] folders = System.IO.Directory.GetDirectories(sourceFolder);
                foreach (string folder in folders)
                {
                    string name = System.IO.Path.GetFileName(folder);
                    string dest = System.IO.Path.Combine(destFolder, name);
                    //构建目标路径,递归复制文件,创建文件
                    if (Copy(folder, dest) != 1) return -1;
                }
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("更新文件出现错误；" + ex.Message);
                return -1;
            }
        }

        static void Main(string[] args)
        {
            Console.WriteLine("正在验证环境...");
            if (!Directory.Exists(AppPath + "\\fastosapi"))
            {
                Console.WriteLine("找不到FastOSAPI更新目录：" + AppPath + "\\fastosapi，终止更新，按任意键退出...");
                Console.ReadKey(true);
                return;
            }


            string SystemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            // The file's whole text, taken as is, becomes the install path; the registry is read
            // only when this file is absent.
            string f = SystemDrive + "\\Program Files\\FastOSAPI\\Path.dat";
            if (File.Exists(f))
            {
                FastOSAPISetupPath = File.ReadAllText(f);
            }
            else
            {
                RegistryKey local = Registry.LocalMachine;
                try
                {
                    // If the key or its Path value is missing, the dereference throws, the empty
                    // catch swallows it and the path stays empty for the check below.
                    RegistryKey root = local.OpenSubKey("SOFTWARE\\FastOSAPI");
                    FastOSAPISetupPath = root.GetValue("Path").ToString();
                }
                catch { }
            }



            if (string.IsNullOrEmpty(FastOSAPISetupPath))
            {
                //在注册表中读取安装目录失败
                Console.WriteLine("获取FastOSAPI安装目录失败，终止更新，按任意键退出...");
                Console.ReadKey(true);
                return;
            }
            if (!Directory.Exists(FastOSAPISetupPath))
            {
                //安装目录不存在
                Console.WriteLine("FastOSAPI安装目录" + FastOSAPISetupPath + "不存在，终止更新，按任意键退出...");
                Console.ReadKey(true);
                return;
            }
            Console.WriteLine("环境验证通过...");
            //首先尝试停止相关进程
            Console.WriteLine("正在停止服务...");
            // Names are compared lowercased against three names and matching processes are killed
            // outright; the one-second pauses give them time to release files before the copy
            // overwrites them.
            Process[] pr = Process.GetProcesses();
            foreach (Process p in pr)
            {
                if (p.ProcessName.ToLower() == "fastosapirmservice" || p.ProcessName.ToLower() == "fastosapiservice" || p.ProcessName.ToLower() == "fastosapi")
                {
                    Console.WriteLine("正在停止" + p.ProcessName);
                    p.Kill();
                    System.Threading.Thread.Sleep(1000);
                }
            }
            Console.WriteLine("服务停止完成...");
            System.Threading.Thread.Sleep(1000);
            Console.WriteLine("正在更新文件...");
            System.Threading.Thread.Sleep(1000);
            //开始更新文件
            if (Copy(AppPath + "\\fastosapi", FastOSAPISetupPath) != 1)
            {
                Console.WriteLine("文件更新失败，终止更新，按任意键退出...");
                Console.ReadKey(true);
                return;
            }
            Console.WriteLine("文件更新完成...");

            //更新VNC用户密码
            Console.WriteLine("正在更新VNC密码...");
            UpdateVNCPWD();
            Console.WriteLine("VNC密码更新完成");
            Console.WriteLine("正在启动服务...");
            // Started by service name and waited on for at most 10 seconds; a timeout or start
            // failure here is not caught.
            ServiceController fastOSAPIService = new ServiceController("FastOSAPIService");
            fastOSAPIService.Refresh();
            fastOSAPIService.Start();
            fastOSAPIService.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(10));
            Console.WriteLine("服务启动完成...");
            Console.WriteLine("完成本次更新，感谢您的使用，按任意键退出...");
            Console.ReadKey(true);
            

        }

        /// <summary>
        /// Each subfolder of data\cvm is one VM whose folder name is its identifier. For each, a
        /// password is derived from that name, then a local user vmg_ plus the name is created with
        /// it and added to Guests, or an existing one gets its password reset. A failure for one VM
        /// is printed and the loop moves on.
        /// </summary>
        private static void UpdateVNCPWD()
        {
            string cvmDir = FastOSAPISetupPath + "\\data\\cvm";
            if (!Directory.Exists(cvmDir)) return;
            string[] vmDirs = Directory.GetDirectories(cvmDir);
            foreach (string vmDir in vmDirs)
            {
                // The test runs on the full lowercased path, so _remove_ anywhere in the install
                // path would skip every VM.
                if (vmDir.ToLower().IndexOf("_remove_")>-1)
                {
                    //已删除，不处理
                    continue;
                }
                string guid = Path.GetFileName(vmDir);
                string userName = "vmg_" + guid;
                Console.WriteLine("更新：" + userName);
                // Password is @, then the 32-character uppercase hex MD5 of the folder name
                // between two fixed strings, then a fixed suffix; the same folder name always
                // yields the same password, so reruns reset it to the same value.
                string pwd = "@" + Md5("VNC_SALT_PREFIX_PLACEHOLDER" + guid + "VNC_SALT_SUFFIX_PLACEHOLDER") + "VNC_PWD_SUFFIX_PLACEHOLDER";
                try
                {

                    string Location = "WinNT://" + Environment.MachineName;
                    // The WinNT provider binds to the local machine's account database.
                    DirectoryEntry ent = new DirectoryEntry(Location);

                    DirectoryEntry user = null;
                    try
                    {
                        // Find throws when the user is absent; the empty catch turns that into
                        // null so the create branch runs.
                        user = ent.Children.Find(userName, "User");
                    }
                    catch { }

                    if (user == null)
                    {
                        user = ent.Children.Add(userName, "User");
                        user.Properties["FullName"].Add(userName);
                        user.Invoke("Put", new object[] { "Description", "FastOSAPI云主机VNC远程连接独立帐户" });
                        user.Invoke("Put", new object[] { "UserFlags", 66049 });
                        user.Invoke("SetPassword", new object[] { pwd });
                        user.CommitChanges();
                        //添加到GUEST组
                        ent = new DirectoryEntry("WinNT://" + Environment.MachineName);
                        DirectoryEntry grp = ent.Children.Find("Guests", "group");
                        // If Guests is not found, Find throws and the outer catch reports it,
                        // though the user was already committed above.
                        if (grp.Name != "")
                        {
                            grp.Invoke("Add", new object[] { user.Path });
                            grp.CommitChanges();
                        }
                    }
                    else
                    {
                        // Existing users keep their flags and groups; only the password is reset.
                        user.Invoke("SetPassword", new object[] { pwd });
                        user.CommitChanges();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    continue;
                }
                Console.WriteLine(userName + "更新成功");
            }
        }

        private static string Md5(string str)
        {
            // Returns the MD5 digest as uppercase hex, which is what the password format above
            // embeds.
            return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "Md5");

        }
    }
}
