/*
 * A WinForms user control shows an instrument picture, title and subtitle, and runs a background
 * worker that keeps polling for an instrument and carries out one requested update at a time. On
 * each pass the worker reads CommunicationMode. In DETECT it waits about a second, calls
 * DetectInstrument and reports the result. In any other mode it calls the matching update method
 * once, reports success or failure, clears lastSerialNumberDetected and sets the mode back to
 * DETECT. Reports pass through BackgroundWorker progress events into CommunicationProgressChanged,
 * and the base hooks only sleep briefly and return "not found" or failure. Polling starts only
 * after StartInstrumentCommunicationThread is called, and disposal asks the worker to stop.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using MelreRen.Strings;

namespace MelreRen.InstrumentUpdateModel {
   public class InstrumentUpdateControl: System.Windows.Forms.UserControl, IDisposable {
      #region --- Enums ---

      /// <summary>
      /// Each value selects one branch of the worker loop. DETECT repeats on every pass, while
      /// every other mode runs its operation once and is then replaced by DETECT.
      /// </summary>
      protected enum ECommunicationMode {
         DETECT,
         UPGRADE,
         SERIAL_NUMBER_UPDATE,
         SERVICE_UPDATE,
         BATTERY_UPDATE,
         BATTERY_OFFSET_AUTO,
         BATTERY_OFFSET_MANUAL,
         LCD_UPDATE,
         BLUETOOTH_UPDATE,
         AUDIO_UPDATE
      }

      /// <summary>
      /// Sent as the UserState of ReportProgress, always with a percentage of 0. Each update mode
      /// has a FAILED and SUCCEEDED pair, and detection has three values that mirror EDetection one
      /// to one.
      /// </summary>
      protected enum ECommunicationProgress {
         FOUND_NO,
         FOUND_SAME,
         FOUND_DIFFERENT,
         UPGRADE_FAILED,
         UPGRADE_SUCCEEDED,
         SERIAL_NUMBER_FAILED,
         SERIAL_NUMBER_SUCCEEDED,
         SERVICE_FAILED,
         SERVICE_SUCCEEDED,
         BATTERY_FAILED,
         BATTERY_SUCCEEDED,
         LCD_FAILED,
         LCD_SUCCEEDED,
         BLUETOOTH_FAILED,
         BLUETOOTH_SUCCEEDED,
         AUDIO_FAILED,
         AUDIO_SUCCEEDED,
         BATTERY_OFFSET_AUTO_FAILED,
         BATTERY_OFFSET_AUTO_SUCCEEDED,
         BATTERY_OFFSET_MANUAL_FAILED,
         BATTERY_OFFSET_MANUAL_SUCCEEDED
      }

      protected enum EDetection {
         FOUND_NO,
         FOUND_SAME,
         FOUND_DIFFERENT
      }

      /// <summary>
      /// Two-valued result of every update hook. The worker turns it into the matching FAILED or
      /// SUCCEEDED progress value.
      /// </summary>
      protected enum EUpgrade {
         FAILURE,
         SUCCESS
      }

      /// <summary>
      /// Type reported by InstrumentType. The shown code never assigns instrumentType, so it stays
      /// at the default NONE unless other code sets it.
      /// </summary>
      public enum EInstrument {
         NONE,
         BASE_INSTRUMENT,
         APEX_PUMP,
         APEX2,
         TUFF_PUMP,
         VAPEX,
         VORTEX3,
         CEL_24X,
         CEL_35X,
         DBADGE2,
         CEL_62X,
         CEL_63X
      }

      #endregion

      #region --- CommunicationThread ---

      /// <summary>
      /// Runs the polling and update loop on a thread-pool thread and forwards its progress reports
      /// to the owning control.
      /// </summary>
      protected class CommunicationThread: BackgroundWorker {
         private InstrumentUpdateControl instrumentControl;

         /// <summary>
         /// Both flags are required: BackgroundWorker throws InvalidOperationException from
         /// ReportProgress or CancelAsync when the matching flag is false.
         /// </summary>
         public CommunicationThread() {
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
         }

         /// <summary>
         /// Without an owning control, created by the parameterless constructor, OnDoWork cancels
         /// at once and never polls.
         /// </summary>
         public CommunicationThread(InstrumentUpdateControl instrumentControlIn): this() {
            this.instrumentControl = instrumentControlIn;
         }

         /// <summary>
         /// Sleeps in 10 ms steps and checks for cancellation before each step, returning false as
         /// soon as a cancel is pending. For example, 1000 gives 100 steps, 15 gives two steps (20
         /// ms) because the loop runs while any time remains, and 0 or a negative value returns
         /// true at once.
         /// </summary>
         public bool DelayFor(int waitMS) {
            while (waitMS > 0) {
               if (CancellationPending) return false;
               Thread.Sleep(10);
               waitMS -= 10;
            }
            return true;
         }

         /// <summary>
         /// The loop ends only through cancellation, which sets e.Cancel so RunWorkerCompleted
         /// reports Cancelled. An exception thrown by a hook also ends the worker, and
         /// BackgroundWorker passes it to RunWorkerCompleted as Error.
         /// </summary>
         protected override void OnDoWork(System.ComponentModel.DoWorkEventArgs e) {
            if (this.instrumentControl == null) {
               e.Cancel = true;
               return;
            } else {
               while (true) {
                  if (CancellationPending) {
                     e.Cancel = true;
                     return;
                  }

                  // The mode is read fresh on each pass, so a change made elsewhere takes effect
                  // at the start of the next pass, after any operation already running has
                  // finished.
                  switch (this.instrumentControl.CommunicationMode) {
                     case ECommunicationMode.DETECT:
                        // Paces polling at about one detection per second. The cancel result is
                        // ignored here, so a cancel raised during the wait is seen at the top of
                        // the loop after DetectInstrument returns.
                        this.DelayFor(1000);
                        EDetection detectResult = this.instrumentControl.DetectInstrument();
                        // While upgradePerformed is true, each detection is reported as FOUND_NO
                        // and the remembered serial number is cleared, whatever DetectInstrument
                        // found.
                        if (this.instrumentControl.upgradePerformed) {
                           detectResult = InstrumentUpdateControl.EDetection.FOUND_NO;
                           this.instrumentControl.lastSerialNumberDetected = null;
                        }
                        switch (detectResult) {
                           case EDetection.FOUND_NO: {
                                 this.ReportProgress(0, ECommunicationProgress.FOUND_NO);
                                 break;
                              }
                           case EDetection.FOUND_DIFFERENT: {
                                 this.ReportProgress(0, ECommunicationProgress.FOUND_DIFFERENT);
                                 break;
                              }
                           case EDetection.FOUND_SAME: {
                                 this.ReportProgress(0, ECommunicationProgress.FOUND_SAME);
                                 break;
                              }
                        }
                        break;
                     // The update runs synchronously on the worker thread, so no detection happens
                     // until it returns.
                     case ECommunicationMode.UPGRADE: {
                           switch (this.instrumentControl.UpgradeInstrument()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.UPGRADE_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.UPGRADE_SUCCEEDED);
                                    break;
                                 }
                           }

                           // Clearing the serial number and going back to DETECT means the next
                           // pass polls again with no serial number kept from before the
                           // operation.
                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                     // The same pattern holds for each one-shot mode below: call the hook, report
                     // its FAILED or SUCCEEDED value, clear the serial number, then return to
                     // DETECT.
                     case ECommunicationMode.SERIAL_NUMBER_UPDATE: {
                           switch (this.instrumentControl.SerialNumberUpdate()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.SERIAL_NUMBER_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.SERIAL_NUMBER_SUCCEEDED);
                                    break;
                                 }
                           }

                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                     case ECommunicationMode.SERVICE_UPDATE: {
                           switch (this.instrumentControl.ServiceUpdate()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.SERVICE_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.SERVICE_SUCCEEDED);
                                    break;
                                 }
                           }

                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                     case ECommunicationMode.LCD_UPDATE: {
                           switch (this.instrumentControl.LcdUpdate()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.LCD_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.LCD_SUCCEEDED);
                                    break;
                                 }
                           }

                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                     case ECommunicationMode.BLUETOOTH_UPDATE: {
                           switch (this.instrumentControl.BluetoothUpdate()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.BLUETOOTH_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.BLUETOOTH_SUCCEEDED);
                                    break;
                                 }
                           }

                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                     case ECommunicationMode.AUDIO_UPDATE: {
                           switch (this.instrumentControl.AudioUpdate()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.AUDIO_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.AUDIO_SUCCEEDED);
                                    break;
                                 }
                           }

                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                     case ECommunicationMode.BATTERY_UPDATE: {
                           switch (this.instrumentControl.BatteryUpdate()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.BATTERY_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.BATTERY_SUCCEEDED);
                                    break;
                                 }
                           }
                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                     // Both battery offset modes, automatic and manual, follow the same one-shot
                     // pattern, each with its own progress pair.
                     case ECommunicationMode.BATTERY_OFFSET_AUTO: {
                           switch (this.instrumentControl.BatteryUpdateOffsetAuto()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.BATTERY_OFFSET_AUTO_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.BATTERY_OFFSET_AUTO_SUCCEEDED);
                                    break;
                                 }
                           }
                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                     case ECommunicationMode.BATTERY_OFFSET_MANUAL: {
                           switch (this.instrumentControl.BatteryUpdateOffsetManual()) {
                              case EUpgrade.FAILURE: {
                                    this.ReportProgress(0, ECommunicationProgress.BATTERY_OFFSET_MANUAL_FAILED);
                                    break;
                                 }
                              case EUpgrade.SUCCESS: {
                                    this.ReportProgress(0, ECommunicationProgress.BATTERY_OFFSET_MANUAL_SUCCEEDED);
                                    break;
                                 }
                           }
                           this.instrumentControl.lastSerialNumberDetected = null;
                           this.instrumentControl.CommunicationMode = ECommunicationMode.DETECT;
                        }
                        break;
                  }
               }
            }
         }

         /// <summary>
         /// Runs through the SynchronizationContext captured by RunWorkerAsync, which is the UI
         /// thread when the worker is started from it. The control's hook runs before any external
         /// ProgressChanged handlers that the base call raises.
         /// </summary>
         protected override void OnProgressChanged(System.ComponentModel.ProgressChangedEventArgs e) {
            if (this.instrumentControl != null) this.instrumentControl.CommunicationProgressChanged(e);
            base.OnProgressChanged(e);
         }

         protected override void OnRunWorkerCompleted(System.ComponentModel.RunWorkerCompletedEventArgs e) {
            base.OnRunWorkerCompleted(e);
         }
      }

      #endregion

      #region --- Data members ---

      protected EInstrument instrumentType;

      /// <summary>
      /// Written by the worker, which sets it back to DETECT after each one-shot operation, as well
      /// as through the CommunicationMode property.
      /// </summary>
      protected ECommunicationMode communicationMode;
      protected CommunicationThread communicationThread;
      /// <summary>
      /// Set to null by the worker after every update and whenever upgradePerformed suppresses a
      /// detection.
      /// </summary>
      protected string lastSerialNumberDetected;
      protected string lastVersionDetected;
      protected string lastModelDetected;
      protected string newModelAllowed;
      /// <summary>
      /// Read by the worker on every detection pass. The shown code never sets it.
      /// </summary>
      protected bool upgradePerformed;
      /// <summary>
      /// Exposed through DefaultHeight. It differs from the 101-pixel height set in
      /// InitializeComponent.
      /// </summary>
      protected int defaultHeight = 250;

      #endregion

      #region --- Construction ---

      /// <summary>
      /// Replaces the designer placeholder texts with the localized "no instrument" title and
      /// subtitle.
      /// </summary>
      public InstrumentUpdateControl() {
         this.InitializeComponent();

         instrumentTitle.Text = SRGeneral.NoInstrumentTitle;
         instrumentSubTitle.Text = SRGeneral.NoInstrumentSubTitle;
         // If the resource lookup returns null, the image box is left empty.
         Bitmap bitmap = ResourceModel.Resource.GetBitmap("Bitmaps.QuestionMark_64x64.gif");
         if (bitmap != null) {
            instrumentImage.Image = bitmap;
         }
      }

      /// <summary>
      /// Designer components are disposed here, and the communication worker is asked to stop.
      /// </summary>
      protected override void Dispose(bool disposing) {
         // Only asks the worker to cancel and does not wait for it, so the worker may finish a
         // running hook after the control is disposed.
         if (disposing) {
            this.KillInstrumentCommunicationThread();
         }
         if (disposing && (this.components != null)) {
            this.components.Dispose();
         }
         base.Dispose(disposing);
      }

      #endregion

      #region --- Properties --- 

      public EInstrument InstrumentType {
         get { return this.instrumentType; }
      }

      public int DefaultHeight {
         get { return this.defaultHeight; }
      }
      
      /// <summary>
      /// Used by the worker both to choose its branch and to reset the mode to DETECT.
      /// </summary>
      protected ECommunicationMode CommunicationMode {
         get { return this.communicationMode; }
         set { this.communicationMode = value; }
      }

      #endregion

      #region --- Virtual Methods ---

      /// <summary>
      /// This hook and the three below return null or empty in the base class and are not called by
      /// the shown code.
      /// </summary>
      protected virtual string FirmwareRequired(string model) {
         return null;
      }

      protected virtual string DetermineNewModel() {
         return null;
      }

      protected virtual string GetModelText(string modelID) {
         return string.Empty;
      }

      protected virtual string UpgradePath {
         get { return string.Empty; }
      }

      /// <summary>
      /// Asks any existing worker to cancel, without waiting, and then starts a new one. The old
      /// loop may therefore still be finishing its current pass while the new one begins.
      /// </summary>
      public virtual void StartInstrumentCommunicationThread() {
         if (this.communicationThread != null) {
            this.KillInstrumentCommunicationThread();
            this.communicationThread = null;
         }
         this.communicationThread = new CommunicationThread(this);
         this.communicationThread.RunWorkerAsync();
      }

      /// <summary>
      /// Requests cancellation only when the worker is running. The worker stops at its next
      /// cancellation check, which can be after a long-running hook returns.
      /// </summary>
      public virtual void KillInstrumentCommunicationThread() {
         if (this.communicationThread != null) {
            if (this.communicationThread.IsBusy) {
               this.communicationThread.CancelAsync();
            }
         }
      }

      /// <summary>
      /// Base behavior reports no instrument, so with this class alone the worker emits FOUND_NO
      /// about once a second.
      /// </summary>
      protected virtual EDetection DetectInstrument() {
         Thread.Sleep(10);
         return EDetection.FOUND_NO;
      }

      /// <summary>
      /// Each update hook, including this one, runs on the worker thread and fails after a 10 ms
      /// sleep in the base class.
      /// </summary>
      protected virtual EUpgrade UpgradeInstrument() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      protected virtual EUpgrade SerialNumberUpdate() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      protected virtual EUpgrade ServiceUpdate() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      protected virtual EUpgrade LcdUpdate() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      protected virtual EUpgrade BatteryUpdate() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      protected virtual EUpgrade BatteryUpdateOffsetAuto() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      protected virtual EUpgrade BatteryUpdateOffsetManual() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      protected virtual EUpgrade BluetoothUpdate() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      protected virtual EUpgrade AudioUpdate() {
         Thread.Sleep(10);
         return EUpgrade.FAILURE;
      }

      /// <summary>
      /// Called on the thread that handles progress events, with the ECommunicationProgress value
      /// in e.UserState. The base class only sleeps, which blocks that thread for 10 ms on each
      /// report.
      /// </summary>
      protected virtual void CommunicationProgressChanged(System.ComponentModel.ProgressChangedEventArgs e) {
         Thread.Sleep(10);
      }

      #endregion

      #region Component Designer generated code

      /// <summary> 
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components = null;

      /// <summary>
      /// The image, title and subtitle controls are protected so that subclasses can set what they
      /// show.
      /// </summary>
      protected System.Windows.Forms.PictureBox instrumentImage;
      protected System.Windows.Forms.Label instrumentTitle;
      protected DevExpress.XtraEditors.LabelControl instrumentSubTitle;

      /// <summary>
      /// Designer layout: a 64x64 image at the top left, the title to its right, and the subtitle
      /// below the title, anchored so it widens with the control.
      /// </summary>
      private void InitializeComponent() {
         this.instrumentImage = new System.Windows.Forms.PictureBox();
         this.instrumentTitle = new System.Windows.Forms.Label();
         this.instrumentSubTitle = new DevExpress.XtraEditors.LabelControl();
         ((System.ComponentModel.ISupportInitialize)(this.instrumentImage)).BeginInit();
         this.SuspendLayout();
         // 
         // instrumentImage
         // 
         this.instrumentImage.Location = new System.Drawing.Point(3, 3);
         this.instrumentImage.Name = "instrumentImage";
         this.instrumentImage.Size = new System.Drawing.Size(64, 64);
         this.instrumentImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
         this.instrumentImage.TabIndex = 0;
         this.instrumentImage.TabStop = false;
         // 
         // instrumentTitle
         // 
         this.instrumentTitle.AutoSize = true;
         this.instrumentTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.instrumentTitle.Location = new System.Drawing.Point(73, 3);
         this.instrumentTitle.Name = "instrumentTitle";
         this.instrumentTitle.Size = new System.Drawing.Size(162, 24);
         this.instrumentTitle.TabIndex = 1;
         this.instrumentTitle.Text = "Instrument Update";
         // 
         // instrumentSubTitle
         // 
         this.instrumentSubTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
         this.instrumentSubTitle.Location = new System.Drawing.Point(77, 30);
         this.instrumentSubTitle.Name = "instrumentSubTitle";
         this.instrumentSubTitle.Size = new System.Drawing.Size(438, 13);
         this.instrumentSubTitle.TabIndex = 2;
         this.instrumentSubTitle.Text = "Instrument sub-title text";
         this.instrumentSubTitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left
                        | System.Windows.Forms.AnchorStyles.Right)));
         // 
         // InstrumentUpdateControl
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.Controls.Add(this.instrumentSubTitle);
         this.Controls.Add(this.instrumentTitle);
         this.Controls.Add(this.instrumentImage);
         this.Name = "InstrumentUpdateControl";
         this.Size = new System.Drawing.Size(518, 101);
         ((System.ComponentModel.ISupportInitialize)(this.instrumentImage)).EndInit();
         this.ResumeLayout(false);
         this.PerformLayout();

      }
      #endregion
   }
}
