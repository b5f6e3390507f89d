/*
 * Lets the user pick a UI culture from a fixed pair. When the apply command runs, the choice
 * becomes this thread's UI culture and the default for threads created later.
 */
using System.Collections.Generic;
using System.Globalization;
using Prism.Commands;
using Prism.Mvvm;

namespace BrameVan.Common.Localization.ViewModels
{
    /// <summary>
    /// 界面语言切换：选择语言并设为程序的界面文化 | Chooses the program's UI culture
    /// </summary>
    public class LanguageSwitcherViewModel : BindableBase
    {
        /// <summary>
        /// Starts on the culture in effect when the view model is built, which need not match
        /// either listed option.
        /// </summary>
        private CultureInfo _selectedLanguage = CultureInfo.CurrentUICulture;

        public LanguageSwitcherViewModel()
        {
            ApplyCommand = new DelegateCommand(Apply);
        }

        public IReadOnlyList<CultureInfo> Languages { get; } = new[] { new CultureInfo("zh-CN"), new CultureInfo("en-US") };
        public CultureInfo SelectedLanguage { get => _selectedLanguage; set => SetProperty(ref _selectedLanguage, value); }
        public DelegateCommand ApplyCommand { get; }

        /// <summary>当前线程与之后创建的线程使用所选文化 | The current and later threads use the chosen culture</summary>
        public void Apply()
        {
            CultureInfo.CurrentUICulture = SelectedLanguage;
            CultureInfo.DefaultThreadCurrentUICulture = SelectedLanguage;
        }
    }
}
