using System;
using Microsoft.Win32;   // 用于操作 Windows 注册表
using System.Windows.Forms;

namespace elecUSBMouse
{
    /// <summary>
    /// 系统帮助类，提供与 Windows 注册表相关的常用操作
    /// 包括：开机自启动设置、读写系统参数等
    /// </summary>
    public sealed class SystemHelper
    {
        /// <summary>
        /// 私有构造函数，防止类被实例化
        /// （此类仅包含静态方法，不应创建实例）
        /// </summary>
        private SystemHelper() { }

        /// <summary>
        /// 设置应用程序开机自启动
        /// </summary>
        /// <param name="strAppPath">应用程序的完整路径（例如：Application.ExecutablePath）</param>
        /// <param name="strAppName">在注册表中显示的自启动项名称（任意自定义字符串）</param>
        /// <param name="bIsAutoRun">true = 设置开机启动，false = 取消开机启动</param>
        /// <exception cref="Exception">当路径或名称为空时抛出异常</exception>
        public static void SetAutoRun(string strAppPath, string strAppName, bool bIsAutoRun)
        {
            // Every failure, including the empty-argument check, surfaces to the caller as a plain
            // Exception wrapping the original one.
            try
            {
                // 参数有效性检查
                if (string.IsNullOrWhiteSpace(strAppPath) || string.IsNullOrWhiteSpace(strAppName))
                {
                    // A whitespace-only path or name counts as empty, so nothing is written to the
                    // registry.
                    throw new Exception("应用程序路径或名称为空！");
                }

                // 打开本地计算机的注册表（需要管理员权限写入 HKLM）
                RegistryKey regMachine = Registry.LocalMachine;
                // 打开（或创建）开机自启动项所在的子键
                // 标准路径：SOFTWARE\Microsoft\Windows\CurrentVersion\Run
                RegistryKey runKey = regMachine.CreateSubKey(@"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\");

                // The value name is the key used for both enabling and disabling, so the same
                // strAppName must be passed to turn autorun off again.
                if (bIsAutoRun)
                {
                    // 设置开机自启
                    // 在 Run 键下写入一个字符串值：名称 = 程序名称，值 = 路径
                    runKey.SetValue(strAppName, strAppPath);
                }
                else
                {
                    // 取消开机自启
                    // 先检查该项是否存在
                    if (runKey.GetValue(strAppName) != null)
                    {
                        // 存在则删除
                        runKey.DeleteValue(strAppName);
                    }
                }
                // 关闭注册表子键和主键，释放资源
                runKey.Close();
                // Closing is skipped when a call above throws, since it is not in a finally block.
                regMachine.Close();
            }
            catch (Exception ex)
            {
                // 捕获异常并重新抛出，保留原始异常信息
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 判断应用程序是否已设置开机自启动
        /// </summary>
        /// <param name="strAppPath">应用程序的完整路径</param>
        /// <param name="strAppName">自启动项在注册表中的名称</param>
        /// <returns>
        /// true  = 已设置为开机自启动
        /// false = 未设置或路径不匹配
        /// </returns>
        public static bool IsAutoRun(string strAppPath, string strAppName)
        {
            // Reads HKLM only; an entry under the current user's Run key is not seen here.
            try
            {
                // 打开本地计算机注册表
                RegistryKey regMachine = Registry.LocalMachine;
                // 打开 SOFTWARE 父键（用于验证键是否存在）
                RegistryKey software = regMachine.OpenSubKey("SOFTWARE");
                // 打开开机自启动的子键
                RegistryKey runKey = regMachine.OpenSubKey(@"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\");

                // 读取自启动项的值（如果不存在则返回 null）
                object value = runKey.GetValue(strAppName);

                // 关闭注册表句柄，释放资源
                software.Close();
                // regMachine is not closed here, unlike in SetAutoRun.
                runKey.Close();

                // 判断：
                // 1. 值不能为空 (null)
                // 2. 值必须等于当前应用程序路径（防止用户手动修改了路径）
                if (value == null || !strAppPath.Equals(value.ToString()))
                {
                    // Returns false when the entry exists but holds a different path, e.g. after
                    // the executable was moved; the comparison is case-sensitive.
                    return false; // 未开启自启
                }
                return true;      // 已开启自启
            }
            catch (Exception ex)
            {
                // 捕获异常并重新抛出
                throw new Exception(ex.Message, ex);
            }
        }

    }
}
