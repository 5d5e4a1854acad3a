/*
 * Builds the macOS list of bundle identifiers and process names treated as prohibited. It joins
 * the names passed in, the exclusions of NoProhbitedProcess and a built-in list written one entry
 * per line. ExclusionsViaCmd is always empty.
 */
using SelmeNex.App.App;
using SelmeNex.Domain.Interfaces;
using System.Linq;

namespace SelmeNex.macOS.App;

public class MacProhibitedProcesses : IProhibitedProcesses
{
    public MacProhibitedProcesses(
        string[] macSpecificProcesses
        )
    {
        // The order is: entries passed in, then NoProhbitedProcess exclusions, then the built-in
        // list. The list is computed once, here. Duplicates are kept, for example
        // org.mozilla.firefox and com.fiplab.clipboard each appear twice, and so are case variants
        // such as com.apple.Safari and com.apple.safari.
        Exclusions = macSpecificProcesses
                        .Concat(new NoProhbitedProcess().Exclusions)
                        .Concat(@"com.atomi.activepresenter
            com.apowersoft.ScreenRecorder
            com.apowersoft.MacApowerREC
            com.apple.QuickTimePlayerX
            com.techsmith.camtasia2020
            com.google.Chrome
            org.mozilla.firefox
            com.techsmith.relayrecorder
            com.logmein.logmeinguiagent
            com.logmein.GoToMeeting
            com.logmein.GoToMyPC.SystemStatusUIHost
            com.logmein.GoToMyPC
            com.apple.Terminal
            com.skype.skype
            com.microsoft.SkypeForBusiness
            com.monosnap.monosnap
            com.obsproject.obs-studio
            com.realvnc.vncserverui
            us.freshout.RecordIt
            com.apple.Safari
            com.yaoyuping.ScreenRecorderRobotLite
            com.screencastomatic.process
            com.screencastomatic.launcher
            net.telestream.screenflow9
            WSG985FR47.net.telestream.screenflowhelper
            com.edovia.Screens-Connect
            com.edovia.screens4.mac
            com.TechSmith.Snagit2020
            com.teamviewer.Desktop
            com.teamviewer.TeamViewer
            com.TinyTake.TinyTake
            org.videolan.vlc
            com.operasoftware.Opera
            com.microsoft.edgemac
            org.chromium.Chromium
            com.vivaldi.Vivaldi
            com.parallels.toolbox.RecordScreen
            com.parallels.toolbox.RecordArea
            com.apple.screenshot.launcher
            com.brave.Browser
            com.microsoft.teams
org.mozilla.firefox
com.apple.safari
com.google.chrome
com.apple.screencaptureui
screencaptureui
screencapture
com.apple.SiriNCService
com.apple.siri.ClientFlow.ClientScripter
com.apple.siri.embeddedspeech
Siri
com.apple.siri
com.realvnc.odserver
us.zoom.xos
com.apple.FaceTime
com.fiplab.clipboard
com.fiplab.copyclip2
com.realvnc.vncserver_service
com.realvnc.vncserver
com.realvnc.vncserver_agent
com.realvnc.vncviewer
com.apple.controlstrip
com.generalarcade.flycut
com.mac.utility.clipboard.paste
com.fiplab.clipboard
com.wiheads.paste
co.wonderbit.pasta
com.apple.Music
DictationIM
com.apple.inputmethod.ironwood
com.apple.iTunes
com.alfredapp.Alfred
com.runningwithcrayons.Alfred
com.grammarly.ProjectLlama
com.tinyspeck.slackmacgap
WhatsApp
com.microsoft.Excel
com.microsoft.Word
com.microsoft.Powerpoint
com.microsoft.Outlook
com.microsoft.onenote.mac
com.apple.iWork.Keynote
com.apple.iWork.Numbers
com.apple.iWork.Pages
com.apple.PhotoBooth
com.apple.VoiceMemos
com.apple.MobileSMS
com.apple.iMovieApp
org.audacityteam.audacity
com.apple.notes.note
com.apple.Notes
com.apple.ical
com.brave.browser
com.adobe.illustrator
org.R-project.R
org.rstudio.RStudio
com.rstudio.desktop
com.apple.VoiceOver
com.microsoft.teams2
com.slashlos.he3
com.apple.garageband
com.apple.garageband10
"
                                .Split("\n", StringSplitOptions.RemoveEmptyEntries)
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .Select(s => s.Trim())
                        )
                        .ToArray();
    }

    public string[] Exclusions { get; }
    /// <summary>
    /// A new empty array is returned on every read.
    /// </summary>
    public string[] ExclusionsViaCmd => new string[0];
}
