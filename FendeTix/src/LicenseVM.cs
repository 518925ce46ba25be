/*
 * A view model for a license tool that finds installed products, runs two external command-line
 * tools (the executables at CMU32 and CMBOXPGM_PATH) and turns their console text into bindable
 * state. The constructor sets the tool paths, the product list and default file names, and
 * subscribes OnViewModelPropertyChanged, so every later property set passes through
 * Property_Changed. That handler rebuilds the RaC and RaU paths, keeps FeatureMap, its bit array,
 * channel count and edge flag in step, and rebuilds the CmBoxPgm command line and
 * GenerateLicenseCanExecute. Commands read this shared state: the RaC slides create a request
 * file, ReadRaCDetails fills ExistingLicenses, and GenerateLicenseCmd runs the built command on a
 * worker thread. ReadLicenseContainers reloads containers, sessions and a license tree from the
 * Codemeter object, and every ExecuteCommand call appends its output to ConsoleOutput.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Shared.Extensions;
using FendeTix.Models;
using SoldeNia.WPF.Infrastructure.Licensing;
using RelayCommand = GalaSoft.MvvmLight.CommandWpf.RelayCommand;
using Container = SoldeNia.WPF.Infrastructure.Licensing.Container;
using License = SoldeNia.WPF.Infrastructure.Licensing.License;

namespace FendeTix;
public class LicenseVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    #region Properties
    #region Create RaC Fields
    /// <summary>
    /// Set once in the constructor. On slide 2 a CmAct container forces FirmCode to this value's
    /// decimal text, and CreateRaCCmd stays disabled for a CmAct container until FirmCode equals
    /// that text.
    /// </summary>
    private readonly uint cmActFirmCode;

    private readonly string CMBOXPGM;

    /// <summary>
    /// Full path of the programming tool: the executable in the built CmBoxPgm command and in the
    /// RaC and RaM listing commands. IsSdkInstalled requires this file to exist.
    /// </summary>
    private readonly string CMBOXPGM_PATH;

    private readonly string CMBOXPGMOLD;

    /// <summary>
    /// Full path of the support tool. It is used to import files, to create the RaC file and to
    /// write the CmDust log.
    /// </summary>
    private readonly string CMU32;

    private readonly Codemeter codemeter;

    /// <summary>
    /// Used only to format Expiration for the -peta argument of the built command line.
    /// </summary>
    private readonly System.Globalization.DateTimeFormatInfo dtf;

    /// <summary>
    /// Stored with surrounding quotes; the constructor strips them before File.Exists to set
    /// CanAccessFSB.
    /// </summary>
    private readonly string FSB;

    private bool canAccessFSB;

    private bool canCreateContainer;

    private string cmBoxPgm;

    private bool cmDustGenerated;

    /// <summary>
    /// Grows for the life of the view model: each ExecuteCommand call and the virtual-machine check
    /// append to it, and nothing shown clears it.
    /// </summary>
    private string consoleOutput;

    private RelayCommand copyRaCCmdCmd;

    private RelayCommand copyRaCFileCmd;

    private RelayCommand copyCmDustFileCmd;

    private RelayCommand copyRaCPathCmd;

    private RelayCommand copyCmDustPathCmd;

    private RelayCommand copyRaUCmdCmd;

    private RelayCommand copyRaUFileCmd;

    private RelayCommand copyRaUPathCmd;

    private RelayCommand createContainerCmd;

    private RelayCommand createRaCCmd;

    private DateTime expiration;

    private GalaSoft.MvvmLight.CommandWpf.RelayCommand<System.Windows.Controls.CheckBox> productChanged;
    /// <summary>
    /// The CheckBox argument is not read. When the last RaC read listed a license for the current
    /// Product, the first such license decides both RemoveExpiry and whether the user may change
    /// it.
    /// </summary>
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand<System.Windows.Controls.CheckBox> ProductChanged => productChanged ?? (productChanged = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<System.Windows.Controls.CheckBox>(delegate(System.Windows.Controls.CheckBox c)
{
if (ExistingLicenses.Any((LicenseDetails l) => l.ProductCode == Product.ProductCode))
{
LicenseDetails licenseDetails = ExistingLicenses.First((LicenseDetails l) => l.ProductCode == Product.ProductCode);
// Setting RemoveExpiry to true passes through Property_Changed, which also clears IsTemporary.
RemoveExpiry = licenseDetails.IsTemporary;
RemoveExpiryIsEnabled = licenseDetails.IsTemporary;
}
}));

    private RelayCommand generateLicenseCmd;

    private RelayCommand importRaUCmd;

    private string inputRaCPath;

    private string inputRaMPath;

    private bool inputRaUFileExists;

    private string inputRaUPath;

    /// <summary>
    /// True while GenerateLicenseCmd's worker runs; Property_Changed and
    /// SetGenerateLicenseCanExecute keep the generate command disabled during that time.
    /// </summary>
    private bool isGenerating;

    /// <summary>
    /// True makes the command line target SelectedDongle through -qs. False makes it read
    /// InputRaCPath and write RaUPath, and success is then judged by the RaU file existing.
    /// </summary>
    private bool isPgmMethodLocal;

    private bool isSdkInstalled;

    private bool isSoldeNiaApplicationInstalled;

    private bool isTemporary;

    private GalaSoft.MvvmLight.CommandWpf.RelayCommand<uint> killProcessCmd;

    private DateTime maintenancePeriod;

    private Product product;

    private DirectoryInfo racDirectory;

    private bool raCFileExists;

    #region RaC Slides

    private string racFilename;

    private string raCFileToolTip;

    private string racPath;

    private string cmDustFilename;

    /// <summary>
    /// Runs from 0 to RaCLastSlideIndex. Next and Previous keep it inside that range.
    /// </summary>
    private int racSlideIndex;

    // The RaC slides run from "1. Start" (0) to "5. Done".
    private const int RaCLastSlideIndex = 4;

    private RelayCommand racSlideNextCmd;
    /// <summary>
    /// The guard keeps the user on slide 2 until a container is selected. For example, at index 2
    /// with a CmAct container, FirmCode becomes cmActFirmCode's text, DisplayProducts is refiltered
    /// through Property_Changed, and the index then moves to 3.
    /// </summary>
    public RelayCommand RaCSlideNextCmd => racSlideNextCmd ?? (racSlideNextCmd = new RelayCommand(delegate
{
if (RaCSlideIndex == 2 && SelectedContainer.IsCmAct)
{
FirmCode = cmActFirmCode.ToString();
}
RaCSlideIndex++;
}, () => RaCSlideIndex < RaCLastSlideIndex && (RaCSlideIndex != 2 || SelectedContainer != null)));

    private RelayCommand racSlidePreviousCmd;
    public RelayCommand RaCSlidePreviousCmd => racSlidePreviousCmd ?? (racSlidePreviousCmd = new RelayCommand(delegate
{
RaCSlideIndex--;
}, () => RaCSlideIndex > 0));

    private GalaSoft.MvvmLight.CommandWpf.RelayCommand<int> racSlideSetCmd;
    /// <summary>
    /// Jumps straight to the given index. Only the CanExecute guards on Next and Previous check the
    /// range.
    /// </summary>
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand<int> RaCSlideSetCmd => racSlideSetCmd ?? (racSlideSetCmd = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<int>(delegate(int i)
{
RaCSlideIndex = i;
}));

    #endregion


    private string ramContents;

    private DirectoryInfo rauDirectory;

    private bool raUFileExists;

    private string rauFilename;

    private string rauPath;

    private RelayCommand refreshLicenseDetailsCmd;

    private RelayCommand refreshSessionsCmd;

    private bool removeExpiry;

    private bool removeExpiryIsEnabled;

    private Container selectedContainer;

    private string selectedContainerFirmCodes;

    private string selectedContainerProductCodes;

    private Container selectedDongle;

    private RelayCommand selectRaCDirectoryCmd;

    private RelayCommand selectRaCInputCmd;

    private RelayCommand selectRaMInputCmd;

    private RelayCommand selectRaUDirectoryCmd;

    private RelayCommand selectRaUInputCmd;

    private GalaSoft.MvvmLight.CommandWpf.RelayCommand<int> setFeatureMapBitCmd;

    private GalaSoft.MvvmLight.CommandWpf.RelayCommand<bool> setPgmMethodCmd;

    private RelayCommand viewRaCDetailsCmd;

    private string windowTitle;
    #endregion

    #region DVR RaC

    /// <summary>
    /// Bits 0 to 3 hold the channel count and bit 4 the edge flag, as read and written in
    /// Property_Changed and SetFeatureMap.
    /// </summary>
    private int featureMap;

    /// <summary>
    /// 31 entries, each 0 or 1; entry i mirrors bit i of FeatureMap. The array is changed in place,
    /// so changes are announced by name rather than by assigning a new array.
    /// </summary>
    private int[] featureMapBitwise;

    private int featureMapChannels;

    private bool featureMapEdge;

    private bool featureMapShowBits;

    private string firmCode;

    private bool generateLicenseCanExecute;

    private RelayCommand generateCmDustCmd;
    #endregion

    public bool CanAccessFSB
    {
        get
        {
            return this.canAccessFSB;
        }

        set
        {
            this.SetProperty(ref this.canAccessFSB, value, "CanAccessFSB");
        }
    }
    public bool CanCreateContainer
    {
        get
        {
            return this.canCreateContainer;
        }

        set
        {
            this.SetProperty(ref this.canCreateContainer, value, "CanCreateContainer");
        }
    }

    public string CmBoxPgm
    {
        get
        {
            return this.cmBoxPgm;
        }

        set
        {
            this.SetProperty(ref this.cmBoxPgm, value);
        }
    }
    public string ConsoleOutput
    {
        get
        {
            return this.consoleOutput;
        }

        private set
        {
            this.SetProperty(ref this.consoleOutput, value, "ConsoleOutput");
        }
    }
    public ObservableCollection<Container> Containers { get; }
    /// <summary>
    /// Copies the same command text that CreateRaCCmd runs, so the user can run it by hand. It
    /// reads SelectedContainer without a null check.
    /// </summary>
    public RelayCommand CopyRaCCmdCmd => copyRaCCmdCmd ?? (copyRaCCmdCmd = new RelayCommand(delegate
{
Static.CopyTextToClipboard($"\"{CMU32}\" --context {FirmCode} --serial {SelectedContainer.SerialNumber} --file \"{RaCPath}\"");
}));

    /// <summary>
    /// Both RaC copy commands are enabled only once RaCFileExists is true, after CreateRaCCmd found
    /// the file.
    /// </summary>
    public RelayCommand CopyRaCFileCmd => copyRaCFileCmd ?? (copyRaCFileCmd = new RelayCommand(delegate
    {
        Static.CopyFileToClipboard(RaCPath);
    }, () => RaCFileExists));
    public RelayCommand CopyRaCPathCmd => copyRaCPathCmd ?? (copyRaCPathCmd = new RelayCommand(delegate
    {
        Static.CopyTextToClipboard(RaCPath);
    }, () => RaCFileExists));
    
    #region CmDust
    public RelayCommand CopyCmDustFileCmd => copyCmDustFileCmd ?? (copyCmDustFileCmd = new RelayCommand(delegate
    {
        // cmDustFilename is set only by GenerateCmDustCmd, so this copies a real path only after a
        // log has been requested.
        Static.CopyFileToClipboard(cmDustFilename);
    }));

    public RelayCommand CopyCmDustPathCmd => copyCmDustPathCmd ?? (copyCmDustPathCmd = new RelayCommand(delegate
    {
        Static.CopyTextToClipboard(cmDustFilename);
    }));
    public RelayCommand CopyRaUCmdCmd => copyRaUCmdCmd ?? (copyRaUCmdCmd = new RelayCommand(delegate
    {
        // CmBoxPgm may hold a status message such as "Please select a valid product code." instead
        // of a command, and that text is copied as is.
        Static.CopyTextToClipboard(CmBoxPgm);
    }));

    public RelayCommand CopyRaUFileCmd => copyRaUFileCmd ?? (copyRaUFileCmd = new RelayCommand(delegate
    {
        Static.CopyFileToClipboard(RaUPath);
    }, () => RaUFileExists));

    public RelayCommand CopyRaUPathCmd => copyRaUPathCmd ?? (copyRaUPathCmd = new RelayCommand(delegate
    {
        Static.CopyTextToClipboard(RaUPath);
    }, () => RaUFileExists));

    /// <summary>
    /// Chooses the install folder of the first product by GetFirstInstalledProduct's priority, then
    /// imports a container file from its LicenseFiles folder. The VM file is used on a detected
    /// virtual machine, or when the regular import reports both "failed" and "273".
    /// </summary>
    public RelayCommand CreateContainerCmd => createContainerCmd ?? (createContainerCmd = new RelayCommand(delegate
{
string licenseFilesDirectory = GetFirstInstalledProduct()?.InstallDirectory.FullName + "\\LicenseFiles";
if ((string.IsNullOrEmpty(licenseFilesDirectory)))
{
ConsoleOutput += "\nCould not find any installed products.\n";
}
else
{
string output = string.Empty;
// When the LicenseFiles folder is missing, output stays empty, the regex below fails and the
// failure box is shown.
if (Directory.Exists(licenseFilesDirectory))
{
bool isVirtualMachine = false;

try
{
// If the WMI query throws, the error is logged and the machine is treated as physical.
isVirtualMachine = IsThisAVirtualMachine();
}
catch
{
ConsoleOutput += "\nAn error was encountered while assessing the system architecture.\n";
}

if (isVirtualMachine)
{
output = ExecuteCommand($"\"{CMU32}\" --import --file \"{licenseFilesDirectory}\\SoldeNia_CmAct_VM.WibuCmLIF\"");
}
else
{
output = ExecuteCommand($"\"{CMU32}\" --import --file \"{licenseFilesDirectory}\\SoldeNia_CmAct.WibuCmLIF\"");
if (output.Contains("failed") && output.Contains("273"))
{
// Attempt to fix output 273 by importing the VM license. 
output = ExecuteCommand($"\"{CMU32}\" --import --file \"{licenseFilesDirectory}\\SoldeNia_CmAct_VM.WibuCmLIF\"");
}
}
}

// Success needs both the word "successful" and a serial such as "Serial number 130-12345" in the
// tool's text. Only then is the container list reloaded.
var match = Regex.Match(output, "Serial number (\\d+\\-\\d+)");
if (output.Contains("successful") && match.Success)
{
ReadLicenseContainers();
}
else
{
MessageBox.Show("Failed to create license container");
}
}
}, () => IsSoldeNiaApplicationInstalled && GetFirstInstalledProduct() != null));
    /// <summary>
    /// Runs the support tool to write a RaC file for the selected container. The only success test
    /// is whether RaCPath exists afterwards; on success the slides advance past the create step.
    /// </summary>
    public RelayCommand CreateRaCCmd => createRaCCmd ?? (createRaCCmd = new RelayCommand(delegate
{
ExecuteCommand($"\"{CMU32}\" --context {FirmCode} --serial {SelectedContainer.SerialNumber} --file \"{RaCPath}\"");
RaCFileExists = File.Exists(RaCPath);
if (RaCFileExists)
{
RaCSlideIndex++;
}
else
{
// This branch runs only when RaCFileExists is false, so the message always reads "failed".
MessageBox.Show("Creating RaC file " + (RaCFileExists ? "succeeded" : "failed"));
}
}, () => SelectedContainer != null && (RaCDirectory?.Exists ?? false) && RaCFilename.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && (!SelectedContainer.IsCmAct || FirmCode == cmActFirmCode.ToString())));
    public ObservableCollection<Product> DisplayProducts { get; }
    public List<Container> Dongles { get; private set; }
    /// <summary>
    /// Filled by ReadRaCDetails from the last RaC file read, one entry per product section;
    /// ProductChanged and the RemoveExpiry warning consult it.
    /// </summary>
    public List<LicenseDetails> ExistingLicenses { get; set; }

    public DateTime Expiration
    {
        get
        {
            return this.expiration;
        }

        set
        {
            this.SetProperty(ref this.expiration, value, "Expiration");
        }
    }
    public int FeatureMap
    {
        get
        {
            return this.featureMap;
        }

        set
        {
            this.SetProperty(ref this.featureMap, value);
        }
    }
    public int[] FeatureMapBitwise
    {
        get
        {
            return this.featureMapBitwise;
        }

        set
        {
            this.SetProperty(ref this.featureMapBitwise, value);
        }
    }
    public int FeatureMapChannels
    {
        get
        {
            return this.featureMapChannels;
        }

        set
        {
            // Clamped to 0..15, the range of the low four bits. For example 20 is stored as 15 and
            // -3 as 0. Property_Changed then writes the value into FeatureMap.
            this.SetProperty(ref this.featureMapChannels, Math.Min(Math.Max(value, 0), 15), "FeatureMapChannels");
        }
    }
    public bool FeatureMapEdge
    {
        get
        {
            return this.featureMapEdge;
        }

        set
        {
            this.SetProperty(ref this.featureMapEdge, value);
        }
    }
    public bool FeatureMapShowBits
    {
        get
        {
            return this.featureMapShowBits;
        }

        set
        {
            this.SetProperty(ref this.featureMapShowBits, value);
        }
    }
    public string FirmCode
    {
        get
        {
            return this.firmCode;
        }

        set
        {
            this.SetProperty(ref this.firmCode, value);
        }
    }


    /// <summary>
    /// Maps each product to a firm code string; a FirmCode change filters DisplayProducts to the
    /// products whose string equals it.
    /// </summary>
    public Dictionary<Product, string> FirmProducts { get; }
    public bool GenerateLicenseCanExecute
    {
        get
        {
            return this.generateLicenseCanExecute;
        }

        private set
        {
            this.SetProperty(ref this.generateLicenseCanExecute, value, "GenerateLicenseCanExecute");
        }
    }
    /// <summary>
    /// Writes the log to a fixed folder, under a name built from the local time to the second.
    /// CmDustGenerated becomes true whatever the tool reported.
    /// </summary>
    public RelayCommand GenerateCmDustCmd => generateCmDustCmd ?? (generateCmDustCmd = new RelayCommand(delegate
    {
        Directory.CreateDirectory("C:\\CmDust");
        cmDustFilename = "C:\\CmDust\\CmDust-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log";

        ExecuteCommand($"\"{CMU32}\" --cmdust --file \"{cmDustFilename}\"");
        CmDustGenerated = true;
    }));

    public bool CmDustGenerated
    {
        get
        {
            return cmDustGenerated;
        }
        set
        {
            SetProperty(ref cmDustGenerated, value);
        }
    }
    /// <summary>
    /// IsGenerating is set before the worker starts, so the command turns itself off at once. The
    /// worker runs the command with decode on; in remote mode success is judged by the RaU file
    /// existing, in local mode the "generated" box is shown whatever the output says.
    /// </summary>
    public RelayCommand GenerateLicenseCmd => generateLicenseCmd ?? (generateLicenseCmd = new RelayCommand(delegate
{
        IsGenerating = true;
        SetGenerateLicenseCanExecute();
        Task.Run(() =>
        {
            string result = ExecuteCommand(CmBoxPgm, true);

            if (!IsPgmMethodLocal)
            {
                RaUFileExists = File.Exists(RaUPath);
                MessageBox.Show("License " + (RaUFileExists ? "generated." : ("generation failed.\n" + GetErrorDescription(result))));
            }
            else
            {
                MessageBox.Show("License generated.");
            }

            IsGenerating = false;
            // Clearing the dongle and the input RaC path after a run makes the next generation
            // require a fresh selection; each set also reruns Property_Changed.
            SelectedDongle = null;
            InputRaCPath = string.Empty;
            SetGenerateLicenseCanExecute();
        });
    }, () => GenerateLicenseCanExecute));
    #endregion
    public RelayCommand ImportRaUCmd => importRaUCmd ?? (importRaUCmd = new RelayCommand(delegate
{
// Success means the text "successful update" is in the output. Otherwise DecodeImportOutput adds
// the firm code, the container and any error number to the message.
string output = ExecuteCommand($"\"{CMU32}\" --import --file \"{InputRaUPath}\"");
MessageBox.Show("Importing licenses " + (output.Contains("successful update") ? "succeeded" : ("failed.\n" + DecodeImportOutput(output))));
}, () => InputRaUFileExists));

    public string InputRaCPath
    {
        get
        {
            return this.inputRaCPath;
        }

        set
        {
            this.SetProperty(ref this.inputRaCPath, value, "InputRaCPath");
        }
    }

    public string InputRaMPath
    {
        get
        {
            return this.inputRaMPath;
        }

        set
        {
            this.SetProperty(ref this.inputRaMPath, value, "InputRaMPath");
        }
    }

    public bool InputRaUFileExists
    {
        get
        {
            return this.inputRaUFileExists;
        }

        set
        {
            this.SetProperty(ref this.inputRaUFileExists, value, "InputRaUFileExists");
        }
    }

    public string InputRaUPath
    {
        get
        {
            return this.inputRaUPath;
        }

        set
        {
            this.SetProperty(ref this.inputRaUPath, value, "InputRaUPath");
        }
    }

    public bool IsGenerating
    {
        get
        {
            return this.isGenerating;
        }

        set
        {
            this.SetProperty(ref this.isGenerating, value, "IsGenerating");
        }
    }

    public bool IsPgmMethodLocal
    {
        get
        {
            return this.isPgmMethodLocal;
        }

        set
        {
            this.SetProperty(ref this.isPgmMethodLocal, value);
        }
    }

    public bool IsSdkInstalled
    {
        get
        {
            return this.isSdkInstalled;
        }

        set
        {
            this.SetProperty(ref this.isSdkInstalled, value);
        }
    }

    public bool IsSoldeNiaApplicationInstalled
    {
        get
        {
            return this.isSoldeNiaApplicationInstalled;
        }

        set
        {
            this.SetProperty(ref this.isSoldeNiaApplicationInstalled, value, "IsSoldeNiaApplicationInstalled");
        }
    }

    public bool IsTemporary
    {
        get
        {
            return this.isTemporary;
        }

        set
        {
            this.SetProperty(ref this.isTemporary, value);
        }
    }
    /// <summary>
    /// Ends the process with the given id, then reloads Sessions so the ended session no longer
    /// appears.
    /// </summary>
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand<uint> KillProcessCmd => killProcessCmd ?? (killProcessCmd = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<uint>(delegate(uint pid)
{
KillProcess(pid);
RefreshSessions();
}));
    public ObservableCollection<StringTreeViewItem> LicenseDetails { get; }
    public DateTime MaintenancePeriod
    {
        get
        {
            return this.maintenancePeriod;
        }

        set
        {
            this.SetProperty(ref this.maintenancePeriod, value, "MaintenancePeriod");
        }
    }

    public Product Product
    {
        get
        {
            return this.product;
        }

        set
        {
            this.SetProperty(ref this.product, value);
        }
    }

    public List<Product> Products { get; }

    public DirectoryInfo RaCDirectory
    {
        get
        {
            return this.racDirectory;
        }

        set
        {
            this.SetProperty(ref this.racDirectory, value);
        }
    }

    public bool RaCFileExists
    {
        get
        {
            return this.raCFileExists;
        }

        set
        {
            this.SetProperty(ref this.raCFileExists, value);
        }
    }

    public string RaCFilename
    {
        get
        {
            return this.racFilename;
        }

        set
        {
            this.SetProperty(ref this.racFilename, value);
        }
    }

    public string RaCFileToolTip
    {
        get
        {
            return this.raCFileToolTip;
        }

        set
        {
            this.SetProperty(ref this.raCFileToolTip, value);
        }
    }

    public string RaCPath
    {
        get
        {
            return this.racPath;
        }

        set
        {
            this.SetProperty(ref this.racPath, value);
        }
    }

    public int RaCSlideIndex
    {
        get
        {
            return this.racSlideIndex;
        }

        set
        {
            this.SetProperty(ref this.racSlideIndex, value, "RaCSlideIndex");
        }
    }



    public string RaMContents
    {
        get
        {
            return this.ramContents;
        }

        set
        {
            this.SetProperty(ref this.ramContents, value, "RaMContents");
        }
    }

    public DirectoryInfo RaUDirectory
    {
        get
        {
            return this.rauDirectory;
        }

        set
        {
            this.SetProperty(ref this.rauDirectory, value, "RaUDirectory");
        }
    }

    public bool RaUFileExists
    {
        get
        {
            return this.raUFileExists;
        }

        set
        {
            this.SetProperty(ref this.raUFileExists, value, "RaUFileExists");
        }
    }

    public string RaUFilename
    {
        get
        {
            return this.rauFilename;
        }

        set
        {
            this.SetProperty(ref this.rauFilename, value);
        }
    }

    public string RaUPath
    {
        get
        {
            return this.rauPath;
        }

        set
        {
            this.SetProperty(ref this.rauPath, value);
        }
    }

    public RelayCommand RefreshLicenseDetailsCmd => refreshLicenseDetailsCmd ?? (refreshLicenseDetailsCmd = new RelayCommand(delegate
{
ReadLicenseContainers();
}));

    public RelayCommand RefreshSessionsCmd => refreshSessionsCmd ?? (refreshSessionsCmd = new RelayCommand(delegate
{
RefreshSessions();
}));

    public bool RemoveExpiry
    {
        get
        {
            return this.removeExpiry;
        }

        set
        {
            this.SetProperty(ref this.removeExpiry, value, "RemoveExpiry");
        }
    }

    public bool RemoveExpiryIsEnabled
    {
        get
        {
            return this.removeExpiryIsEnabled;
        }

        set
        {
            this.SetProperty(ref this.removeExpiryIsEnabled, value, "RemoveExpiryIsEnabled");
        }
    }
    
    public Container SelectedContainer
    {
        get
        {
            return this.selectedContainer;
        }

        set
        {
            this.SetProperty(ref this.selectedContainer, value, "SelectedContainer");
        }
    }

    public string SelectedContainerFirmCodes
    {
        get
        {
            return this.selectedContainerFirmCodes;
        }

        set
        {
            this.SetProperty(ref this.selectedContainerFirmCodes, value, "SelectedContainerFirmCodes");
        }
    }

    public string SelectedContainerProductCodes
    {
        get
        {
            return this.selectedContainerProductCodes;
        }

        set
        {
            this.SetProperty(ref this.selectedContainerProductCodes, value, "SelectedContainerProductCodes");
        }
    }

    public Container SelectedDongle
    {
        get
        {
            return this.selectedDongle;
        }

        set
        {
            this.SetProperty(ref this.selectedDongle, value, "SelectedDongle");
        }
    }

    public RelayCommand SelectRaCDirectoryCmd => selectRaCDirectoryCmd ?? (selectRaCDirectoryCmd = new RelayCommand(delegate
    {
        // The current folder is the dialog's start. An empty result, as on cancel, leaves
        // RaCDirectory unchanged.
        string folderName = Static.SelectFolder(RaCDirectory.FullName);

        if (!string.IsNullOrEmpty(folderName))
        {
            RaCDirectory = new DirectoryInfo(folderName);
        }
    }));

    public RelayCommand SelectRaCInputCmd => selectRaCInputCmd ?? (selectRaCInputCmd = new RelayCommand(delegate
{
// The chosen path may be empty, for example on cancel; ReadRaCDetails then clears ExistingLicenses
// and the tooltip.
InputRaCPath = Static.SelectFile(RaCDirectory?.FullName, "WibuCmRaC");
ReadRaCDetails(InputRaCPath);
}));

    public RelayCommand SelectRaMInputCmd => selectRaMInputCmd ?? (selectRaMInputCmd = new RelayCommand(delegate
{
// The RaM picker also starts in RaCDirectory. The listing is done with the firm code currently
// selected.
InputRaMPath = Static.SelectFile(RaCDirectory?.FullName, "WibuCmRaM");
ReadRaMDetails(InputRaMPath);
}));

    public RelayCommand SelectRaUDirectoryCmd => selectRaUDirectoryCmd ?? (selectRaUDirectoryCmd = new RelayCommand(delegate

    {
        string folderName = Static.SelectFolder(RaUDirectory.FullName);
        if (!string.IsNullOrEmpty(folderName))
        {
            RaUDirectory = new DirectoryInfo(folderName);
        }
    }));

    public RelayCommand SelectRaUInputCmd => selectRaUInputCmd ?? (selectRaUInputCmd = new RelayCommand(delegate
{
// Setting InputRaUPath makes Property_Changed check the file, which enables or disables
// ImportRaUCmd.
InputRaUPath = Static.SelectFile(RaUDirectory.FullName, "WibuCmRaU");
}));

    public ObservableCollection<LicenseSession> Sessions { get; } = new ObservableCollection<LicenseSession>();

    /// <summary>
    /// Flips entry b between 0 and 1, so b must be 0..30. The raised change makes Property_Changed
    /// call SetFeatureMap, which rebuilds FeatureMap, the channel count and the edge flag from the
    /// array.
    /// </summary>
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand<int> SetFeatureMapBitCmd => setFeatureMapBitCmd ?? (setFeatureMapBitCmd = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<int>(delegate(int b)
{
FeatureMapBitwise[b] = 1 - FeatureMapBitwise[b];
OnPropertyChanged("FeatureMapBitwise");
}));

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand<bool> SetPgmMethodCmd => setPgmMethodCmd ?? (setPgmMethodCmd = new GalaSoft.MvvmLight.CommandWpf.RelayCommand<bool>(delegate(bool t)
{
IsPgmMethodLocal = t;
}));
    public RelayCommand ViewRaCDetailsCmd => viewRaCDetailsCmd ?? (viewRaCDetailsCmd = new RelayCommand(delegate
{
MessageBox.Show(RaCFileToolTip);
}));

    public string WindowTitle
    {
        get
        {
            return this.windowTitle;
        }

        set
        {
            this.SetProperty(ref this.windowTitle, value, "WindowTitle");
        }
    }

    #endregion
    #region Constructor
    /// <summary>
    /// The order below matters: each set after the PropertyChanged subscription runs
    /// Property_Changed. So the products and FirmProducts must exist before FirmCode is set, or
    /// DisplayProducts would be filtered from an empty map.
    /// </summary>
    public LicenseVM()
    {
        string toolDirectory = "C:\\Kestrel\\FendeTix";
        CMU32 = (toolDirectory + "\\CmUsDt.exe");
        CMBOXPGM_PATH = (toolDirectory + "\\CmBoxPgm.exe");
        cmActFirmCode = 3000056u;
        CMBOXPGM = "CmBoxPgm.exe";

        codemeter = new Codemeter();
        dtf = new System.Globalization.DateTimeFormatInfo
        {
            MonthDayPattern = "MM dd",
            FullDateTimePattern = "yyyy MM dd, HH':'mm':'ss"
        };
        FSB = "\"C:\\Program Files (x86)\\Kestrel\\FendeTix\\fsbsetup.exe\"";
        Containers = new ObservableCollection<Container>();
        DisplayProducts = new ObservableCollection<Product>();
        ExistingLicenses = new List<LicenseDetails>();
        LicenseDetails = new ObservableCollection<StringTreeViewItem>();
        Products = new List<Product>();
        // Appending "" turns a missing variable into an empty string before it reaches
        // DirectoryInfo.
        RaCDirectory = new DirectoryInfo(Environment.GetEnvironmentVariable("USERPROFILE") + "");
        RaUDirectory = new DirectoryInfo(Environment.GetEnvironmentVariable("USERPROFILE") + "");
        // Subscribed before the file names are set, so that RaCPath and RaUPath are built from them.
        PropertyChanged += OnViewModelPropertyChanged;
        RaCFilename = "LicenseRequest-" + DateTime.Now.ToString("yyyyMMdd") + ".WibuCmRaC";
        RaUFilename = "LicenseRequest-" + DateTime.Now.ToString("yyyyMMdd") + ".WibuCmRaU";
        RaCFileToolTip = string.Empty;
        FirmProducts = new Dictionary<Product, string>();
        // The array must exist before any FeatureMap change, because SetFeatureMapBits writes into
        // it.
        FeatureMapBitwise = new int[31];
        // Defaults to 30 days ahead, so a temporary license passes the expiry check in
        // SetGenerateLicenseCanExecute from the start.
        Expiration = DateTime.Now.AddDays(30.0);
        MaintenancePeriod = DateTime.Now.AddMonths(6);
        InitializeProducts();
        // Set after InitializeProducts so the FirmCode change filters DisplayProducts from a
        // filled FirmProducts map.
        FirmCode = "6001885";
        CanCreateContainer = true;
        // InitializeProducts has already run CheckProductIsInstalled on every product, so
        // IsInstalled is current here.
        IsSoldeNiaApplicationInstalled = Products.Any((p) => p.IsInstalled);
        IsSdkInstalled = File.Exists(CMU32) && File.Exists(CMBOXPGM_PATH);
        WindowTitle = "FendeTix " + typeof(LicenseVM).Assembly.GetName().Version;
        CanAccessFSB = File.Exists(FSB.Replace("\"", ""));
    }
    #endregion
    /// <summary>
    /// Containers is filled only by ReadLicenseContainers, so this prompt is useful only after that
    /// has run. With no virtual container present and a Yes answer, it runs CreateContainerCmd.
    /// </summary>
    public async Task PromptCreateContainer()
    {
        if (!IsSoldeNiaApplicationInstalled)
        {
            return;
        }

        await Task.Delay(500);

        if (!Containers.Any((Container c) => c.Type == ContainerType.Virtual) && MessageBox.Show("Do you want to create a virtual license container for this computer?", "License Container", MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
            CreateContainerCmd.Execute(null);
        }
    }

    /// <summary>
    /// Scans every running process and kills each one with the given id. Kill can throw, for
    /// example when the process has already exited or access is denied.
    /// </summary>
    private static void KillProcess(uint processId)
    {
        Process[] processes = Process.GetProcesses();
        foreach (Process process in processes)
        {
            if (process.Id == processId)
            {
                process.Kill();
            }
        }
    }

    /// <summary>
    /// The pattern is tested against DirectoryInfo.Name, the last path segment. "C:\\Foo" has Name
    /// "Foo" and so takes the drive scan: each drive root such as "D:\\" is tried as "D:\\Foo". The
    /// first that exists marks the product installed and replaces InstallDirectory.
    /// </summary>
    private void CheckProductIsInstalled(Product p)
    {
        if (Regex.Match(p.InstallDirectory.Name, "\\w:").Success)
        {
            if (p.InstallDirectory.Exists)
            {
                p.IsInstalled = true;
                return;
            }
        }
        else
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo driveInfo in drives)
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(driveInfo.Name + p.InstallDirectory.Name);
                if (directoryInfo.Exists)
                {
                    p.IsInstalled = true;
                    p.InstallDirectory = directoryInfo;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Removes NUL characters, then keeps the text from the version banner up to, but not
    /// including, the "finished" line. A marker that is missing leaves that end of the text uncut.
    /// </summary>
    private string DecodeCmBoxPgmOutput(string output)
    {
        var decoded = DecodeOutput(output);
        if (decoded.IndexOf("cmboxpgm has Version") >= 0)
        {
            decoded = decoded.Substring(decoded.IndexOf("cmboxpgm has Version"));
        }

        if (decoded.IndexOf("cmboxpgm finished") >= 0)
        {
            decoded = decoded.Substring(0, decoded.IndexOf("cmboxpgm finished"));
        }

        return decoded;
    }

    /// <summary>
    /// Builds a short summary from the support tool's import output. Output without "CodeMeter" is
    /// returned only with its NULs removed.
    /// </summary>
    private string DecodeImportOutput(string output)
    {
        var decoded = DecodeOutput(output);
        if (!decoded.Contains("CodeMeter"))
        {
            return decoded;
        }
        try
        {
            // A missing marker makes Substring throw; the empty catch keeps whatever cut already
            // succeeded.
            decoded = decoded.Substring(decoded.IndexOf("CodeMeter Universal Support Tool"));
            decoded = decoded.Substring(decoded.IndexOf("CmActLicense binding information: FirmCode"));
        }
        catch
        {
        }

        string description = "\n";
        var match = Regex.Match(decoded, "FirmCode (\\d+)");
        if (match.Success)
        {
            description = $"{description}FirmCode: {match.Groups[1].Value}\n";
        }

        match = Regex.Match(decoded, "Serial number (\\d+-\\d+)");
        if (match.Success)
        {
            // The serial is checked against the loaded Containers, so " NOT FOUND" also appears
            // when containers have not been read yet.
            bool containerFound = Containers.Any((Container c) => c.SerialNumber == match.Groups[1].Value);
            description = $"{description}Container: {match.Groups[1].Value}{((!containerFound) ? " NOT FOUND" : string.Empty)}\n";
        }

        match = Regex.Match(decoded, "ERROR \\d+");
        if (match.Success)
        {
            description = description + "\nThere was an error importing this license update: " + match.Value;
        }

        return description;
    }
    /// <summary>
    /// Splitting on the NUL character with empty parts removed and joining them again drops every
    /// NUL; for example "a\0b\0" becomes "ab". Null or empty input gives an empty string.
    /// </summary>
    private string DecodeOutput(string output)
    {
        if (string.IsNullOrEmpty(output))
        {
            return string.Empty;
        }
        byte[] bytes = Encoding.Unicode.GetBytes(output);
        var parts = Encoding.Unicode.GetString(bytes).Split(new char[] { (char)0 }, StringSplitOptions.RemoveEmptyEntries);
        return string.Join("", parts);
    }
    /// <summary>
    /// Decoding, when requested, happens before the "directory&gt;" prompt text is removed.
    /// GenerateLicenseCmd calls this from a worker thread, so ConsoleOutput is then set off the UI
    /// thread.
    /// </summary>
    private string ExecuteCommand(string cmd, bool decode = false)
    {
        string currentDirectory = Directory.GetCurrentDirectory();
        string output = Static.ExecuteCommand(cmd);
        if (decode)
        {
            output = DecodeCmBoxPgmOutput(output);
        }

        output = output.Replace(currentDirectory + ">", string.Empty);
        ConsoleOutput = ConsoleOutput + "\n" + output;
        return output;
    }

    private string GetErrorDescription(string error)
    {
        // The text matched here is the same text ReadRaCDetails writes into RaCFileToolTip on
        // error 9045.
        if (error.Contains("does not contain valid CmFAS data"))
        {
            return "Firm code 101711 licenses may not be placed inside a CmAct (virtual) container.  You must use a CmDongle.";
        }

        return error;
    }

    /// <summary>
    /// Products with codes 2, 4, 5, 3, 1 and 7 are tried first in that order, then the rest in list
    /// order. For example, if only codes 1 and 3 are installed, code 3 is returned. First throws if
    /// any of these six codes is missing from Products.
    /// </summary>
    private Product GetFirstInstalledProduct()
    {
        List<Product> list = new List<Product>
        {
            Products.First((p) => p.ProductCode == 2),
            Products.First((p) => p.ProductCode == 4),
            Products.First((p) => p.ProductCode == 5),
            Products.First((p) => p.ProductCode == 3),
            Products.First((p) => p.ProductCode == 1),
            Products.First((p) => p.ProductCode == 7),
        };

        // Add the remaining at the end
        list.AddRange(Products.Except(list));

        return list.FirstOrDefault((p) => p.IsInstalled);
    }

    /// <summary>
    /// Codes 2, 6 and 8 share one relative directory, so CheckProductIsInstalled gives all three
    /// the same result. Only code 1 maps to firm code "101711"; the rest map to "6001885".
    /// </summary>
    private void InitializeProducts()
    {
        Products.Add(new Product(1, "SoldeNia DVR+O v6", new DirectoryInfo("C:\\SoldeNia DVRO")));
        Products.Add(new Product(2, "SoldeNia DVR+O", new DirectoryInfo("SoldeNia DVR+ v7")));
        Products.Add(new Product(3, "SoldeNia Presenter", new DirectoryInfo("C:\\SoldeNia Presenter")));
        Products.Add(new Product(4, "SoldeNia Blackbox", new DirectoryInfo("C:\\SoldeNia Blackbox")));
        Products.Add(new Product(5, "SoldeNia Stream", new DirectoryInfo("C:\\SoldeNia Stream")));
        Products.Add(new Product(6, "SoldeNia DVR+O SCI", new DirectoryInfo("SoldeNia DVR+ v7")));
        Products.Add(new Product(7, "Kestrel SeaView IPDVR", new DirectoryInfo("C:\\KestrelSeaViewIPDVR v7")));
        Products.Add(new Product(8, "SoldeNia DVR+O Temporary Features", new DirectoryInfo("SoldeNia DVR+ v7")));
        Products.Add(new Product(9, "SoldeNia Review Studio", new DirectoryInfo("SoldeNia Review Studio")));
        foreach (Product p in Products)
        {
            CheckProductIsInstalled(p);
            FirmProducts.Add(p, (p.ProductCode == 1) ? "101711" : "6001885");
        }
    }

    /// <summary>
    /// Reads Win32_ComputerSystem through WMI and treats three cases as virtual: manufacturer
    /// "microsoft corporation" with "VIRTUAL" in the model, "vmware" in the manufacturer, or model
    /// exactly "VirtualBox". Each row's manufacturer and model are logged.
    /// </summary>
    private bool IsThisAVirtualMachine()
    {
        using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
        {
            using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
            {
                foreach (ManagementBaseObject item in managementObjectCollection)
                {
                    ConsoleOutput += $"Manufacturer:{item["Manufacturer"]} - Model:{item["Model"]}";
                    var manufacturer = item["Manufacturer"].ToString().ToLower();
                    if ((manufacturer == "microsoft corporation" && item["Model"].ToString().ToUpperInvariant().Contains("VIRTUAL")) || manufacturer.Contains("vmware") || item["Model"].ToString() == "VirtualBox")
                    {
                        ConsoleOutput += "\nThis application is running on a virtual machine.\n";
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first capture group of the first match, or an empty string when nothing matches.
    /// </summary>
    private string MatchProperty(string text, string propertyPattern)
    {
        string result = string.Empty;
        Match match = Regex.Match(text, propertyPattern);
        if (match.Success)
        {
            result = match.Groups[1].Value;
        }
        return result;
    }

    /// <summary>
    /// Parses one chunk of the listing that follows "** Product Code ". The text before "at " is
    /// the code, and int.Parse accepts the trailing space. The rest is split on "  - " and the
    /// first piece is skipped; each later piece may set expiry, maintenance end or feature map.
    /// </summary>
    private LicenseDetails ParseProduct(string product)
    {
        LicenseDetails licenseDetails = new LicenseDetails();
        string productCode = product.Substring(0, product.IndexOf("at "));
        licenseDetails.ProductCode = int.Parse(productCode);
         
        string[] sections = product.Split(new string[1] { "  - " }, StringSplitOptions.None);
        foreach (string section in sections)
        {
            if (section != sections.First())
            {
                if (section.StartsWith("Expiration Time"))
                {
                    // Any "Expiration Time" section marks the license temporary, which
                    // ReadRaCDetails then uses to enable and check RemoveExpiry.
                    licenseDetails.IsTemporary = true;

                    string expirationTime = MatchProperty(section, "(\\d+-\\d+-\\d+ \\d+:\\d+:\\d+) \\(UTC\\)");
                    licenseDetails.ExpirationDate = DateTime.Parse(expirationTime);
                }
                
                if (section.StartsWith("Maintenance Period"))
                {
                    string maintenancePeriodEnd = MatchProperty(section, "End   : (\\d+-\\d+-\\d+ \\d+:\\d+:\\d+) \\(UTC\\)");
                    licenseDetails.MaintenancePeriod = DateTime.Parse(maintenancePeriodEnd);
                }
                
                if (section.StartsWith("Feature Map"))
                {
                    // The feature map is hexadecimal, digits A-F included.
                    string featureMapHex = MatchProperty(section, "(0x[0-9A-Fa-f]+)");
                    licenseDetails.FeatureMap = Convert.ToInt32(featureMapHex, 16);
                }
            }
        }
        return licenseDetails;
    }

    /// <summary>
    /// Central handler for every property change. The early return for CmBoxPgm matters because
    /// this method itself sets CmBoxPgm; without it, each rebuild would re-enter. Nested sets
    /// re-enter here, and the chains settle because SetProperty raises only when the value actually
    /// changes.
    /// </summary>
    private void Property_Changed(PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "CmBoxPgm")
        {
            return;
        }

        if (e.PropertyName == "IsGenerating" && IsGenerating)
        {
            GenerateLicenseCanExecute = false;
        }

        if (e.PropertyName == "SelectedContainer")
        {
            // Joins the distinct codes with ", "; for example codes 10, 20, 10 give "10, 20".
            SelectedContainerFirmCodes = codemeter.GetFirmCodes(SelectedContainer).Distinct().Aggregate(new StringBuilder(), (StringBuilder current, uint next) => current.Append((current.Length != 0) ? ", " : "").Append(next)).ToString();
            SelectedContainerProductCodes = codemeter.GetProductCodes(SelectedContainer).Distinct().Aggregate(new StringBuilder(), (StringBuilder current, uint next) => current.Append((current.Length != 0) ? ", " : "").Append(next)).ToString();
        }

        if (e.PropertyName == "RaCDirectory" || e.PropertyName == "RaCFilename")
        {
            // Normalizes the file name to one extension: "req.txt" becomes "req.WibuCmRaC",
            // "a.b.c" becomes "a.WibuCmRaC", and an empty name becomes "LicenseRequest-" plus
            // today's date. RaCFileExists is reset because the new path has not been written yet.
            if (RaCFilename.EndsWith(".WibuCmRaC"))
            {
                RaCPath = RaCDirectory.FullName + "\\" + RaCFilename;
            }
            else
            {
                string filename = RaCFilename;
                if (string.IsNullOrEmpty(filename))
                {
                    filename = "LicenseRequest-" + DateTime.Now.ToString("yyyyMMdd");
                }

                if (filename.Contains('.'))
                {
                    filename = filename.Substring(0, filename.IndexOf('.'));
                }

                filename += ".WibuCmRaC";
                RaCPath = RaCDirectory.FullName + "\\" + filename;
            }

            RaCFileExists = false;
        }

        // Same normalization for the RaU output file, with the .WibuCmRaU extension.
        if (e.PropertyName == "RaUDirectory" || e.PropertyName == "RaUFilename")
        {
            if (RaUFilename.EndsWith(".WibuCmRaU"))
            {
                RaUPath = RaUDirectory.FullName + "\\" + RaUFilename;
            }
            else
            {
                string filename = RaUFilename;
                if (string.IsNullOrEmpty(filename))
                {
                    filename = "LicenseRequest-" + DateTime.Now.ToString("yyyyMMdd");
                }

                if (filename.Contains('.'))
                {
                    filename = filename.Substring(0, filename.IndexOf('.'));
                }

                filename += ".WibuCmRaU";
                RaUPath = RaUDirectory.FullName + "\\" + filename;
            }

            RaUFileExists = false;
        }

        if (e.PropertyName == "Product" && Product != null)
        {
            // Code 6 forces one channel. Moving to code 2 while one channel is set raises it to 6,
            // so switching from 6 to 2 ends with 6 channels.
            if (Product.ProductCode == 6)
            {
                FeatureMapChannels = 1;
            }

            if (Product.ProductCode == 2 && FeatureMapChannels == 1)
            {
                FeatureMapChannels = 6;
            }
        }

        if (e.PropertyName == "FeatureMap")
        {
            SetFeatureMapBits();
        }

        if (e.PropertyName == "FeatureMapChannels")
        {
            // Replaces only the low four bits; for example FeatureMap 53 (0x35) with 2 channels
            // gives 48 | 2 = 50. The new FeatureMap then refreshes the bit array, and
            // SetFeatureMap recomputes the same values, so nothing is raised again.
            FeatureMap = (FeatureMap >> 4 << 4) | FeatureMapChannels;
        }

        if (e.PropertyName == "FeatureMapEdge")
        {
            // Bit 4 is the edge flag. SetFeatureMap then rebuilds FeatureMap from the whole array.
            FeatureMapBitwise[4] = (FeatureMapEdge ? 1 : 0);
            SetFeatureMap();
        }

        if (e.PropertyName == "FeatureMapBitwise")
        {
            SetFeatureMap();
        }

        if (e.PropertyName == "FirmCode")
        {
            DisplayProducts.MakeEqualTo(from p in FirmProducts
                                        where p.Value == FirmCode
                                        select p.Key);
        }

        // IsTemporary and RemoveExpiry exclude each other: turning either on turns the other off
        // through this handler.
        if (e.PropertyName == "IsTemporary" && IsTemporary)
        {
            RemoveExpiry = false;
        }

        if (e.PropertyName == "RemoveExpiry")
        {
            if (RemoveExpiry)
            {
                IsTemporary = false;
            }

            // Warns when RemoveExpiry is cleared while not temporary, the last RaC listed a
            // temporary license, and the current product is code 0 or below or has a temporary
            // existing license.
            if (!RemoveExpiry && !IsTemporary && ExistingLicenses.Any((l) => l.IsTemporary) && Product != null && (Product.ProductCode <= 0 || (ExistingLicenses.FirstOrDefault((l) => l.ProductCode == Product.ProductCode)?.IsTemporary ?? false)))
            {
                MessageBox.Show("At least one of the existing licenses is a Temporary license. Are you sure you want to uncheck this box?");
            }
        }

        if (e.PropertyName == "InputRaUPath")
        {
            InputRaUFileExists = File.Exists(InputRaUPath);
        }

        // Reached by every change except CmBoxPgm, so the generate state and the command text
        // always follow the latest inputs.
        SetGenerateLicenseCanExecute();
        if (Product == null)
        {
            CmBoxPgm = "Please select a valid product code.";
        }
        else
        {
            string remoteArguments = string.Empty;
            // Remote mode adds the input and output file arguments. Firm code "101711" uses -ra;
            // any other firm code uses -laf with the product name and -lpid:2000.
            if (!IsPgmMethodLocal)
            {
                if (FirmCode == "101711")
                {
                    remoteArguments = $" -ra:\"{InputRaCPath}\",\"{RaUPath}\"";
                }
                else
                {
                    remoteArguments = $" -laf:\"{InputRaCPath}\",\"{RaUPath}\" -lpn:\"{Product?.ProductName ?? "ERROR!"}\" -lpid:2000";
                }
            }

            // The expiry's hour is on the 24-hour clock (HH).
            CmBoxPgm = 
            $"\"{CMBOXPGM_PATH}\"{(IsPgmMethodLocal ? " -qs" + SelectedDongle?.SerialNumber : "")} -f{FirmCode} -fac0xffff -ft:\"SoldeNia Imaging Inc.\" -cau -p{Product?.ProductCode.ToString() ?? "ERROR!"} -pmpd{MaintenancePeriod:yyyy-MM-dd} -pfm{FeatureMap} -pt:\"{Product?.ProductName ?? "ERROR!"}\"{((!IsTemporary) ? string.Empty : (" -peta" + Expiration.ToString("yyyyMMMdd,HH:mm:ss", dtf) + "UTC"))}{(RemoveExpiry ? " -pet-" : string.Empty)} -cau{remoteArguments}";
        }
    }

    private string ReadableContainerType(ContainerType c)
    {
        return c switch
        {
            ContainerType.Virtual => "Virtual",
            ContainerType.Dongle => "Dongle",
            ContainerType.Cloud => "Cloud",
            _ => "Unknown",
        };
    }

    /// <summary>
    /// Sessions are refreshed first so the tree can mark licenses in use. Dongles holds the
    /// non-CmAct containers. Creating a container stays allowed when there is no CmAct container or
    /// no programmable one. The details task is started but not awaited.
    /// </summary>
    private void ReadLicenseContainers()
    {
        RefreshSessions();
        LicenseDetails.Clear();
        Containers.Clear();

        foreach (Container licenseContainer in codemeter.GetContainers())
        {
            Containers.Add(licenseContainer);
        }

        OnPropertyChanged("Containers");
        Dongles = Containers.Where((c) => !c.IsCmAct).ToList();
        OnPropertyChanged("Dongles");

        var cmActCont = codemeter.GetProgrammableCmActContainer();
        CanCreateContainer = !Containers.Any((c) => c.IsCmAct) || cmActCont == null;

        ReadLicenseDetails();
    }

    /// <summary>
    /// The 100 ms delay yields before the tree is rebuilt. The continuation runs on the captured
    /// context, so when called from the UI the tree is filled on the UI thread.
    /// </summary>
    private async Task ReadLicenseDetails()
    {
        LicenseDetails.Clear();

        await Task.Delay(100);

        foreach (Container container in Containers)
        {
            ReadLicenseDetails(container);
        }

        OnPropertyChanged("LicenseDetails");
    }

    /// <summary>
    /// Builds one tree node per container, with firm codes, non-zero product codes (name from
    /// Products, or "Unknown") and license fields beneath. "(IN USE)" marks every license of a
    /// product when any session has the same firm and product code. Expiration appears only when
    /// its year is above 1, so the default DateTime value is not shown.
    /// </summary>
    private void ReadLicenseDetails(Container cont)
    {
        StringTreeViewItem containerItem = new StringTreeViewItem(cont.SerialNumber + " (" + ReadableContainerType(cont.Type) + ")");
        LicenseDetails.Add(containerItem);
        IEnumerable<uint> firmCodes = codemeter.GetFirmCodes(cont).Distinct();
        if (firmCodes != null && firmCodes.Any())
        {
            foreach (uint firmCode in firmCodes)
            {
                StringTreeViewItem firmCodeItem = new StringTreeViewItem($"Firm Code: {firmCode}");
                containerItem.SubItems.Add(firmCodeItem);
                IEnumerable<uint> productCodes = codemeter.GetProductCodes(cont, firmCode).Distinct();
                if (productCodes != null && productCodes.Any())
                {
                    foreach (uint prodCode in productCodes)
                    {
                        if (prodCode != 0)
                        {
                            var prodName = Products.FirstOrDefault((pr) => pr.ProductCode == prodCode)?.ProductName;
                            if (prodName == null)
                            {
                                prodName = "Unknown";
                            }

                            StringTreeViewItem productItem = new StringTreeViewItem($"Product Code: {prodCode} ({prodName})");
                            firmCodeItem.SubItems.Add(productItem);
                            IEnumerable<License> licenses = codemeter.GetLicenses(cont, firmCode, prodCode);
                            if (licenses != null && licenses.Any())
                            {
                                foreach (License license in licenses)
                                {
                                    string inUse = Sessions.Any((s) => s.FirmCode == firmCode && s.ProductCode == prodCode) ? "(IN USE)" : string.Empty;
                                    StringTreeViewItem licenseItem = new StringTreeViewItem("License " + inUse );
                                    productItem.SubItems.Add(licenseItem);
                                    licenseItem.SubItems.Add(new StringTreeViewItem($"Firm Access Counter: {license.FirmAccessCounter}"));
                                    licenseItem.SubItems.Add(new StringTreeViewItem($"Feature Map: {license.GetFeatureMap()}"));
                                    licenseItem.SubItems.Add(new StringTreeViewItem($"Maintenance Period Start: {license.GetMaintenancePeriodStart()}"));
                                    licenseItem.SubItems.Add(new StringTreeViewItem($"Maintenance Period End: {license.GetMaintenancePeriodEnd()}"));
                                    DateTime expiration = license.GetExpiration();
                                    if (expiration.Year > 1)
                                    {
                                        licenseItem.SubItems.Add(new StringTreeViewItem($"Expiration: {expiration}"));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lists the RaC file's contents with the programming tool (/ra for firm code "101711",
    /// otherwise /laf) and builds RaCFileToolTip from it. Setting the tooltip last reruns
    /// Property_Changed, which rebuilds the command. SetGenerateLicenseCanExecute reads the error
    /// text written for 9045.
    /// </summary>
    private void ReadRaCDetails(string inputRaCPath)
    {
        ExistingLicenses.Clear();
        if (string.IsNullOrEmpty(inputRaCPath))
        {
            RaCFileToolTip = string.Empty;
            return;
        }
        string output = ExecuteCommand($"\"{CMBOXPGM_PATH}\" /f{FirmCode} /{((FirmCode == "101711") ? "ra" : "laf")}:\"{inputRaCPath}\" -l", true);
        if (output.Contains("Error (9045)"))
        {
            RaCFileToolTip = "The file '" + inputRaCPath + "' does not contain valid CmFAS data matching the selected firm code.";
            return;
        }

        if (output.Contains("hipapi,"))
        {
            // The text from "hipapi," onward is cut off before the fields are read.
            output = output.Substring(0, output.IndexOf("hipapi,"));
        }

        string serialNumber = MatchProperty(output, "CmContainer (\\d+-\\d+)");
        string racFirmCode = MatchProperty(output, "Firm Code (\\d+)");
        // With CM3908 in the output, the firm code is reported as "Not Found" even if the regex
        // matched.
        if (output.Contains("error CM3908"))
        {
            racFirmCode = "Not Found";
        }

        // The pattern expects CRLF line breaks and two-space indents exactly as written.
        string firmAccessCounter = MatchProperty(output, "Firm Access Counter\r\n  Data: (\\d+)\r\n");
        string details = $"Current License Details:\n\nContainer: {serialNumber}\n  Firm Code: {racFirmCode}\n    Firm Access Counter: {firmAccessCounter}";
        string[] sections = output.Split(new string[1] { "** Product Code " }, StringSplitOptions.None);
        // Both flags are reset first; any temporary product below sets them again and raises one
        // "Temporary license detected" box after the loop.
        RemoveExpiry = false;
        RemoveExpiryIsEnabled = false;
        foreach (string product in sections)
        {
            if (!(product == sections.First()))
            {
                LicenseDetails licenseDetails = ParseProduct(product);
                ExistingLicenses.Add(licenseDetails);
                details = details + "\n" + licenseDetails;
                if (licenseDetails.IsTemporary)
                {
                    RemoveExpiryIsEnabled = true;
                    RemoveExpiry = true;
                }
            }
        }

        if (RemoveExpiryIsEnabled)
        {
            MessageBox.Show("Temporary license detected");
        }

        RaCFileToolTip = details;
    }

    /// <summary>
    /// Same listing as ReadRaCDetails, but the text is stored whole in RaMContents. On error 9045
    /// the message is written to RaCFileToolTip and RaMContents keeps its previous text.
    /// </summary>
    private void ReadRaMDetails(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            RaMContents = string.Empty;
            return;
        }
        string output = ExecuteCommand($"\"{CMBOXPGM_PATH}\" /f{FirmCode} /{((FirmCode == "101711") ? "ra" : "laf")}:\"{path}\" -l", true);
        if (output.Contains("Error (9045)"))
        {
            RaCFileToolTip = "The file '" + path + "' does not contain valid CmFAS data matching the selected firm code.";
            return;
        }

        if (output.Contains("hipapi,"))
        {
            output = output.Substring(0, output.IndexOf("hipapi,"));
        }

        RaMContents = output;
    }

    /// <summary>
    /// Replaces the list with the Codemeter object's current sessions; the license tree reads it
    /// for the in-use marks.
    /// </summary>
    private void RefreshSessions()
    {
        Sessions.Clear();
        Sessions.AddRange(codemeter.GetSessions());
    }

    /// <summary>
    /// Scans the top-level folders of every ready drive. A folder whose path contains "SoldeNia"
    /// and has a LicenseFiles subfolder, but whose path does not contain "SoldeNia License", is
    /// added as an installed product. Codes are numbered from 1001 upward in discovery order, and
    /// any exception ends the scan silently.
    /// </summary>
    private void SearchForOtherProducts()
    {
        try
        {
            int otherProductCount = 0;
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo driveInfo in from d in drives
                                            where d.IsReady
                                            select d)
            {
                foreach (DirectoryInfo item in from d in new DirectoryInfo(driveInfo.Name).GetDirectories()
                                               where d.FullName.Contains("SoldeNia")
                                               select d)
                {
                    if (!item.FullName.Contains("SoldeNia License") && new DirectoryInfo(Path.Combine(item.FullName, "LicenseFiles")).Exists)
                    {
                        Products.Add(new Product((otherProductCount += 1) + 1000, item.Name, item)
                        {
                            IsInstalled = true
                        });
                    }
                }
            }
        }
        catch
        {
        }
    }

    private void SetFeatureMap()
    {
        int featureMapValue = 0;
        for (int i = 0; i < 31; i++)
        {
            // Entry i adds its value shifted left by i. With only bits 0 and 4 set this gives 17,
            // so the channel count becomes 1 and the edge flag true. Bit 30 is the highest, so the
            // sum stays a positive int.
            featureMapValue += FeatureMapBitwise[i] << i;
        }
        FeatureMap = featureMapValue;
        FeatureMapChannels = (FeatureMap & 0xF);
        FeatureMapEdge = ((FeatureMap & 0x10) == 16);
    }

    private void SetFeatureMapBits()
    {
        for (int i = 0; i < 31; i++)
        {
            // Copies each bit of FeatureMap into the array; one change notification follows the
            // loop.
            FeatureMapBitwise[i] = (FeatureMap >> i) & 1;
        }
        OnPropertyChanged("FeatureMapBitwise");
    }

    /// <summary>
    /// Returns early while generating. Otherwise it needs a firm code, a product and, for a
    /// temporary license, an expiry later than now. Local mode then needs a dongle; remote mode
    /// needs a valid RaC tooltip, an existing input RaC file, an existing RaU folder and a valid
    /// RaU file name. The status messages go into CmBoxPgm.
    /// </summary>
    private void SetGenerateLicenseCanExecute()
    {
        if (IsGenerating)
        {
            GenerateLicenseCanExecute = false;
            return;
        }

        if (!string.IsNullOrEmpty(FirmCode) && Product != null && (!IsTemporary || !(Expiration <= DateTime.Now)))
        {
            if (IsPgmMethodLocal)
            {
                GenerateLicenseCanExecute = SelectedDongle != null;
            }
            else if (string.IsNullOrEmpty(RaCFileToolTip) || RaCFileToolTip.Contains("does not contain valid CmFAS data"))
            {
                GenerateLicenseCanExecute = false;
                CmBoxPgm = "There was a problem with the RaC file.";
            }
            else
            {
                GenerateLicenseCanExecute = File.Exists(InputRaCPath) && RaUDirectory.Exists && RaUFilename.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
            }
        }
        else
        {
            GenerateLicenseCanExecute = false;
            if (string.IsNullOrEmpty(FirmCode))
            {
                CmBoxPgm = "Please select a valid firm code.";
            }
            else if (Product == null)
            {
                CmBoxPgm = "Please select a valid product code.";
            }
            else if (IsTemporary && Expiration < DateTime.Now)
            {
                CmBoxPgm = "Please select a valid expiration date.";
            }
        }
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Every PropertyChanged event from this object, including those raised inside
        // Property_Changed, arrives here.
        Property_Changed(e);
    }
}
