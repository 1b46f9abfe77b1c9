/*
 * Builds dialogs from a flat, ordered list of DialogControl objects, shows them, and turns the
 * user's choice back into plain return values or out parameters. A Dialog instance holds the
 * title, the icon resource key, the controls and the validation state that a DialogPresenter
 * displays. Show hands the instance to the main window view model and returns a DialogResult; most
 * helpers treat a null result like cancelling. Each static helper creates its controls as locals
 * and captures them in a ValidateCallback closure that marks DialogValidationMessage controls.
 * After Show returns, the helper reads the same controls again to fill its results. IsValid
 * combines all validation messages, so a control list without validators is always valid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoNix.UI;
using GalsavanData;
using GalsavanData.Data;
using GalsavanData.DataService.Entities;
using GalsavanData.Update;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Data;
using Galsavan.Controls.Dialog;

namespace Galsavan
{
	/// <summary>
	/// View model for one dialog. Every settable property goes through Set, inherited from
	/// ObservableObject, including the ones changed while the dialog is shown, such as IsBusy and
	/// GlobalIsValid during the password change.
	/// </summary>
	public sealed class Dialog : ObservableObject, ICleanup
	{
		
		#region Properties

		public string Title { get { return _Title; } set { Set(ref _Title, value); } }
		private string _Title;

		/// <summary>
		/// Resource key of the icon, such as "DialogIconWarning", or null for no icon.
		/// </summary>
		public string Icon { get { return _Icon; } set { Set(ref _Icon, value); } }
		private string _Icon;

		/// <summary>
		/// Everything shown, in display order, including buttons and validation messages. Buttons,
		/// DefaultButton, CancelButton and IsValid are all filtered views of this array, so a
		/// control counts only if it is in here.
		/// </summary>
		public DialogControl[] Controls { get { return _Controls; } set { Set(ref _Controls, value); } }
		private DialogControl[] _Controls;

		/// <summary>
		/// Runs with the DialogResult to update validation messages. ChangePassword reaches back
		/// into this instance through result.Dialog to read IsValid, change busy state and close
		/// the dialog.
		/// </summary>
		public Action<DialogResult> ValidateCallback { get { return _ValidateCallback; } set { Set(ref _ValidateCallback, value); } }
		private Action<DialogResult> _ValidateCallback;

		/// <summary>
		/// Starts true in the constructor. ChangePassword sets it false while its asynchronous
		/// check runs and back to true when the check completes.
		/// </summary>
		public bool GlobalIsValid { get { return _GlobalIsValid; } set { Set(ref _GlobalIsValid, value); } }
		private bool _GlobalIsValid;

		/// <summary>
		/// Raised together with lowering GlobalIsValid in ChangePassword, and cleared again once
		/// the password change has reported back.
		/// </summary>
		public bool IsBusy { get { return _IsBusy; } set { Set(ref _IsBusy, value); } }
		private bool _IsBusy;

		/// <summary>
		/// Presenter that shows this dialog. ChangePassword calls Parent.CloseDialog after a
		/// successful change, so this must be set by the time that completion runs.
		/// </summary>
		public DialogPresenter Parent { get { return _Parent; } set { Set(ref _Parent, value); } }
		private DialogPresenter _Parent;

		#endregion

		#region Conversion Properties

		/// <summary>
		/// Set to true only by the dialogs whose field labels end in an asterisk: the HMV product
		/// forms and the offer request.
		/// </summary>
		public bool ShowReqMessage { get { return _ShowReqMessage; } set { Set(ref _ShowReqMessage, value); } }
		private bool _ShowReqMessage;

		#endregion

		#region Conversion

		/// <summary>
		/// Identifier for UI automation. MessageBox and InstallUpdateConfirmation derive it from
		/// the title, with spaces turned into underscores.
		/// </summary>
		public object AutomationId { get; set; }

		/// <summary>
		/// Only LicenseUnderReview and OfferRequest set this; every other helper leaves it false.
		/// </summary>
		public bool IsModal { get { return _IsModal; } set { Set(ref _IsModal, value); } }
		private bool _IsModal;

		#endregion

		#region Calculated Properties

		/// <summary>
		/// Recomputed on every access from Controls and keeps their order. It raises no change
		/// notification of its own.
		/// </summary>
		public IEnumerable<DialogButton> Buttons { get { return Controls.OfType<DialogButton>(); } }

		/// <summary>
		/// First button flagged IsDefault, or null if there is none, as in
		/// InstallUpdateConfirmation, where no button has that option.
		/// </summary>
		public DialogButton DefaultButton { get { return Buttons.FirstOrDefault(button => button.IsDefault); } }

		/// <summary>
		/// First button flagged IsCancel, or null if there is none. For example, in the two-button
		/// Confirmation neither Yes nor No carries IsCancel.
		/// </summary>
		public DialogButton CancelButton { get { return Buttons.FirstOrDefault(button => button.IsCancel); } }

		/// <summary>
		/// All returns true on an empty sequence, so a dialog without any DialogValidationMessage
		/// is always valid. With three validators of which one is false, the result is false.
		/// </summary>
		public bool IsValid { get { return Controls.OfType<DialogValidationMessage>().All(validator => validator.IsValid); } }

		#endregion

		#region Constructors

		public Dialog(string title, params DialogControl[] controls)
		{
			Title = title;
			// ExceptNull drops null entries, which lets the HMV product dialogs pass tbNote even
			// when no note was created.
			Controls = controls.ExceptNull().ToArray();
			GlobalIsValid = true;
		}

		#endregion
		void ICleanup.Cleanup()
		{
			// Drops the callback, whose closures hold on to the dialog's controls and, in
			// ChangePassword, to the changePassword delegate.
			ValidateCallback = null;
		}

		#region Static Methods

		public static DialogResult Show(Dialog dialog)
		{
			// Every helper reads its controls right after this call returns. They therefore depend
			// on it returning only once the dialog has been closed.
			return Singletons.ViewModels.MainWindow.ShowDialog(dialog);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Sets every validation message in Controls to the same state. For example, passing true
		/// clears all messages at once.
		/// </summary>
		public void UpdateValidators(bool isValid)
		{
			foreach (DialogValidationMessage validationMessage in Controls.OfType<DialogValidationMessage>())
			{
				validationMessage.IsValid = isValid;
			}
		}
		#endregion
		
		#region Conversion Static Methods

		/// <summary>
		/// Note shown in the HMV product dialogs when the position number contains ".99.99." and a
		/// concrete product is selected. While the note is shown, the justification field becomes
		/// mandatory.
		/// </summary>
		private const string HmvProductNote = "Bei Auswahl eines konkreten Produktes ist die Angabe einer Begründung im Freitextfeld bspw. hinsichtlich besonderer medizinischer und therapeutischer Erfordernisse - gem. HilfsmittelRL erforderlich.";

		/// <summary>
		/// Passing null for doNotShowAgain means no checkbox is added.
		/// </summary>
		public static void Information(string title, string message)
		{
			Information(title, message, null);
		}

		/// <summary>
		/// Only an OK button is offered, flagged as the default, and the MessageBoxResult is
		/// discarded. Closing the dialog and clicking OK therefore look the same to the caller.
		/// </summary>
		public static void Information(string title, string message, DoNotShowAgain doNotShowAgain)
		{
			MessageBox(title, message, DialogIcon.Information, "OK", null, null, null, false, doNotShowAgain);
		}

		/// <summary>
		/// Same as Information, but the message is shown beside an image by MessageBoxWithCeImage.
		/// </summary>
		public static void InformationWithCeImage(string title, string message)
		{
			InformationWithCeImage(title, message, null);
		}

		public static void InformationWithCeImage(string title, string message, DoNotShowAgain doNotShowAgain)
		{
			MessageBoxWithCeImage(title, message, DialogIcon.Information, "OK", null, null, null, false, doNotShowAgain);
		}

		/// <summary>
		/// Shorthand for the non-warning two-button form.
		/// </summary>
		public static bool Confirmation(string title, string message, string yesButton, string noButton)
		{
			return Confirmation(title, message, yesButton, noButton, false);
		}

		/// <summary>
		/// Only Yes returns true. No returns false, and so does closing without a button, which
		/// MessageBox maps to Cancel. With warning set, the icon becomes the warning icon and the
		/// Yes button uses the warning style.
		/// </summary>
		public static bool Confirmation(string title, string message, string yesButton, string noButton, bool warning)
		{
			return MessageBox(title, message, warning ? DialogIcon.Warning : DialogIcon.Confirmation, null, null, yesButton, noButton, warning, null) == MessageBoxResult.Yes;
		}

		/// <summary>
		/// Three-way answer: Yes gives true and No gives false. The cancel button, or closing
		/// without any button, gives null.
		/// </summary>
		public static bool? Confirmation(string title, string message, string yesButton, string noButton, string cancelButton)
		{
			switch (MessageBox(title, message, DialogIcon.Confirmation, null, cancelButton, yesButton, noButton, false, null))
			{
				case MessageBoxResult.Yes:
					return true;
				case MessageBoxResult.No:
					return false;
				default:
					return null;
			}
		}

		/// <summary>
		/// Warning icon with a single OK button. The OK button keeps the default style because
		/// warning is passed as false here.
		/// </summary>
		public static void Warning(string title, string message)
		{
			MessageBox(title, message, DialogIcon.Warning, "OK", null, null, null, false, null);
		}

		/// <summary>
		/// Fixed title "Fehler" with the error icon, so the automation id becomes
		/// "MessageBox_Title_Fehler".
		/// </summary>
		public static void Error(string message)
		{
			MessageBox("Fehler", message, DialogIcon.Error, "OK", null, null, null, false, null);
		}

		/// <summary>
		/// Builds the controls in a fixed order (message, optional checkbox, Cancel, OK, No, Yes)
		/// and adds only buttons whose label is not null. Each button's Tag holds the
		/// MessageBoxResult it stands for, and that Tag is what gets returned. Example:
		/// Confirmation with warning true passes only the yes and no labels. That gives the
		/// message, No in the light style and Yes in the warning style, and a click on Yes returns
		/// MessageBoxResult.Yes.
		/// </summary>
		private static MessageBoxResult MessageBox(string title, string message, DialogIcon icon, string okButton, string cancelButton, string yesButton, string noButton, bool warning, DoNotShowAgain doNotShowAgain)
		{
			List<DialogControl> myControls = new List<DialogControl>();
			DialogTextBlock messageDialogTextBlock = new DialogTextBlock(message)
			{
				Margin = new Thickness(0, 0, 0, 10),
				AutomationId = "MessageBox_Message"
			};
			myControls.Add(messageDialogTextBlock);
			// The warning style applies only to OK and Yes. Cancel and No always use the light
			// style.
			GalsavanButtonStyle style = (warning ? GalsavanButtonStyle.Warning : GalsavanButtonStyle.Default);
			DialogCheckBox dialogDoNotShowAgain = null;
			// The checkbox starts from the caller's current IsChecked value and is written back
			// only after a button was chosen.
			if (doNotShowAgain != null)
			{
				dialogDoNotShowAgain = new DialogCheckBox(doNotShowAgain.Message, doNotShowAgain.IsChecked)
				{
					AutomationId = "MessageBox_DotNotShowAgain_CheckBox"
				};
				myControls.Add(dialogDoNotShowAgain);
			}
			// Only Cancel is flagged IsCancel and only OK is flagged IsDefault. Yes and No carry
			// neither option.
			if (cancelButton != null)
			{
				myControls.Add(new DialogButton(cancelButton, GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel)
				{
					Tag = MessageBoxResult.Cancel,
					AutomationId = "MessageBox_Cancel_Button"
				});
			}
			if (okButton != null)
			{
				myControls.Add(new DialogButton(okButton, style, DialogButtonOptions.IsDefault)
				{
					Tag = MessageBoxResult.OK,
					AutomationId = "MessageBox_Ok_Button"
				});
			}
			if (noButton != null)
			{
				myControls.Add(new DialogButton(noButton, GalsavanButtonStyle.Light)
				{
					Tag = MessageBoxResult.No,
					AutomationId = "MessageBox_No_Button"
				});
			}
			if (yesButton != null)
			{
				myControls.Add(new DialogButton(yesButton, style)
				{
					Tag = MessageBoxResult.Yes,
					AutomationId = "MessageBox_Yes_Button"
				});
			}
			// Maps the icon to a resource key, with None giving no icon. A value outside the enum,
			// such as a cast integer, throws InvalidEnumArgumentException before anything is
			// shown.
			string iconKey;
			switch (icon)
			{
				case DialogIcon.None:
					iconKey = null;
					break;
				case DialogIcon.Information:
					iconKey = "DialogIconInformation";
					break;
				case DialogIcon.Confirmation:
					iconKey = "DialogIconConfirmation";
					break;
				case DialogIcon.Warning:
					iconKey = "DialogIconWarning";
					break;
				case DialogIcon.Error:
					iconKey = "DialogIconError";
					break;
				default:
					throw new InvalidEnumArgumentException();
			}
			// title must not be null, because Replace is called on it. A title of "Neue Datei"
			// yields the automation id "MessageBox_Title_Neue_Datei".
			DialogResult result = Show(new Dialog(title, myControls.ToArray())
			{
				Icon = iconKey,
				AutomationId = "MessageBox_Title_" + title.Replace(" ", "_"),
			});
			// Closing without a button counts as Cancel and leaves the caller's DoNotShowAgain
			// untouched.
			if (result == null)
				return MessageBoxResult.Cancel;
			if (doNotShowAgain != null)
				doNotShowAgain.IsChecked = dialogDoNotShowAgain.IsChecked;
			// Every button added above carries a Tag, so this cast reads back the result of
			// whichever button was clicked.
			return (MessageBoxResult)result.Button.Tag;
		}

		/// <summary>
		/// Identical to MessageBox except for the first control, a DialogTextBlockWithImage built
		/// with the packaged image path, the values 100 and 60, and a bottom margin. Any change to
		/// the button, icon or result handling in one of the two methods has to be repeated in the
		/// other.
		/// </summary>
		private static MessageBoxResult MessageBoxWithCeImage(string title, string message, DialogIcon icon, string okButton, string cancelButton, string yesButton, string noButton, bool warning, DoNotShowAgain doNotShowAgain)
		{
			List<DialogControl> myControls = new List<DialogControl>();
			DialogTextBlockWithImage messageDialogTextBlock = new DialogTextBlockWithImage(message, "pack://application:,,,/Resources/Images/CE0123.png", 100, 60, new Thickness(0, 0, 0, 10))
			{
				AutomationId = "MessageBox_Message"
			};
			myControls.Add(messageDialogTextBlock);
			GalsavanButtonStyle style = (warning ? GalsavanButtonStyle.Warning : GalsavanButtonStyle.Default);
			DialogCheckBox dialogDoNotShowAgain = null;
			if (doNotShowAgain != null)
			{
				dialogDoNotShowAgain = new DialogCheckBox(doNotShowAgain.Message, doNotShowAgain.IsChecked)
				{
					AutomationId = "MessageBox_DotNotShowAgain_CheckBox"
				};
				myControls.Add(dialogDoNotShowAgain);
			}
			if (cancelButton != null)
			{
				myControls.Add(new DialogButton(cancelButton, GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel)
				{
					Tag = MessageBoxResult.Cancel,
					AutomationId = "MessageBox_Cancel_Button"
				});
			}
			if (okButton != null)
			{
				myControls.Add(new DialogButton(okButton, style, DialogButtonOptions.IsDefault)
				{
					Tag = MessageBoxResult.OK,
					AutomationId = "MessageBox_Ok_Button"
				});
			}
			if (noButton != null)
			{
				myControls.Add(new DialogButton(noButton, GalsavanButtonStyle.Light)
				{
					Tag = MessageBoxResult.No,
					AutomationId = "MessageBox_No_Button"
				});
			}
			if (yesButton != null)
			{
				myControls.Add(new DialogButton(yesButton, style)
				{
					Tag = MessageBoxResult.Yes,
					AutomationId = "MessageBox_Yes_Button"
				});
			}
			string iconKey;
			switch (icon)
			{
				case DialogIcon.None:
					iconKey = null;
					break;
				case DialogIcon.Information:
					iconKey = "DialogIconInformation";
					break;
				case DialogIcon.Confirmation:
					iconKey = "DialogIconConfirmation";
					break;
				case DialogIcon.Warning:
					iconKey = "DialogIconWarning";
					break;
				case DialogIcon.Error:
					iconKey = "DialogIconError";
					break;
				default:
					throw new InvalidEnumArgumentException();
			}
			DialogResult result = Show(new Dialog(title, myControls.ToArray())
			{
				Icon = iconKey,
				AutomationId = "MessageBox_Title_" + title.Replace(" ", "_"),
			});
			if (result == null)
				return MessageBoxResult.Cancel;
			if (doNotShowAgain != null)
				doNotShowAgain.IsChecked = dialogDoNotShowAgain.IsChecked;
			return (MessageBoxResult)result.Button.Tag;
		}

		

		/// <summary>
		/// Offers three installation choices, and each button's Tag holds the InstallationMethod
		/// that is returned. message is used both in the text, followed by " Installation
		/// beginnen?", and in the automation id, so it must not be null.
		/// </summary>
		public static InstallationMethod InstallUpdateConfirmation(string message)
		{
			List<DialogControl> myControls = new List<DialogControl> {
				new DialogTextBlock(message + " Installation beginnen?")
				{
					Margin = new Thickness(0, 0, 0, 10),
					AutomationId = "Dialog_Message_" + message.Replace(" ", "_")
				}
			};

			myControls.Add(new DialogButton("Manuell installieren", GalsavanButtonStyle.Default)
			{
				Tag = InstallationMethod.Manuel,
				AutomationId = "Dialog_Manuel_Button"
			});
			// Automatic installation is disabled while Config.App.IsEmergencyOffline is set, which
			// leaves manual installation and postponing.
			myControls.Add(new DialogButton("Automatisch installieren", GalsavanButtonStyle.Default)
			{
				Tag = InstallationMethod.Automatic,
				AutomationId = "Dialog_Automatic_Button",
				IsEnabled = !Config.App.IsEmergencyOffline
			});
			myControls.Add(new DialogButton("Später", GalsavanButtonStyle.Default)
			{
				Tag = InstallationMethod.Abort,
				AutomationId = "Dialog_Abort_Button"
			});

			DialogResult result = Show(new Dialog("Software Update", myControls.ToArray())
			{
				Icon = "DialogIconConfirmation",
				AutomationId = "Dialog_Title_" + "Software Update".Replace(" ", "_")
			});
			// No button here is flagged IsCancel or IsDefault. Closing without a choice is treated
			// like "Später" and returns Abort.
			if (result == null)
				return InstallationMethod.Abort;
			return (InstallationMethod)result.Button.Tag;
		}


		/// <summary>
		/// Lists the invalid fields under the message. Returns false only when the user chose to
		/// switch the document to the substitute procedure; OK and closing the dialog both return
		/// true. The switch happens when this method runs the button's ClickAction after Show
		/// returns, which sets document.UseSubstituteProcedure.
		/// </summary>
		public static bool InvalidPrescriptionFieldsWarning(string title, string message, IEnumerable<InvalidField> invalidFields, PrescriptionDocument document)
		{
			var controls = new List<DialogControl>() {
				new DialogTextBlock(message)
				{
					Margin = new Thickness(0, 0, 0, 10)
				}
			};
	
			if (invalidFields.Any())
			{
				// Each InvalidField is changed in place: its Description gets a bullet prefix, so
				// passing the same objects again adds a second prefix. temp keeps the unprefixed
				// text for the automation id.
				foreach (var invalid in invalidFields)
				{
					string temp = invalid.Description;
					invalid.Description = "•  " + invalid.Description;
					controls.Add(new DialogInvalidField(invalid, "180", "*") { AutomationId = "Popup_InvalidPrescription_InvalidField_" + temp });
				}
			}

			// The substitute button is offered only for insured prescriptions that are not already
			// using the substitute procedure.
			if(document.UseSubstituteProcedure == false && document.Type == PrescriptionType.Insured)
			{
				controls.Add(new DialogButton("Ersatzverfahren anwenden", GalsavanButtonStyle.Light, DialogButtonOptions.None)
				{
					AutomationId = "Popup_InvalidPrescription_Substitution_Button",
					ClickAction = () =>
					{
						document.UseSubstituteProcedure = true;
					}
				});
			}
			controls.Add(new DialogButton("Ok", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault)
			{
				AutomationId = "Popup_InvalidPrescription_OK_Button",
				Tag = MessageBoxResult.OK
				});

			var result = Show(new Dialog(title, controls.ToArray())
			{
				Icon = "DialogIconWarning"
			});

			// The property pattern checks that a button was chosen. Only the substitute button has
			// a ClickAction, so OK falls through to true.
			if(result != null && result.Button is { } button)
			{
				if (button.ClickAction is not null)
				{

					button.ClickAction();
					return false;

				}
			}

			return true;
		}

		/// <summary>
		/// Edits four dosage slots in the order morning, midday, evening, night, which match
		/// dosage1 to dosage4. Each input goes through Clone before it reaches its control. On
		/// confirm the out values come from the controls' Value, not from the arguments. Cancelling
		/// sets all four outs to null and returns false.
		/// </summary>
		public static bool DosageSchema(string title, DosageValue dosage1, DosageValue dosage2, DosageValue dosage3, DosageValue dosage4, out DosageValue resultDosage1, out DosageValue resultDosage2, out DosageValue resultDosage3, out DosageValue resultDosage4)
		{

			DialogDosageInput dosageMorning = new DialogDosageInput(dosage1.Clone(), "Morgens", new Thickness(20, 10, 0, 0));
			DialogDosageInput dosageMidday = new DialogDosageInput(dosage2.Clone(), "Mittags", new Thickness(20, 10, 0, 0));
			DialogDosageInput dosageEvening = new DialogDosageInput(dosage3.Clone(), "Abends", new Thickness(20, 10, 0, 0));
			DialogDosageInput dosageNight = new DialogDosageInput(dosage4.Clone(), "Nachts", new Thickness(20, 10, 0, 0));

			DialogResult result = Show(new Dialog(title, 
				dosageMorning,
				dosageMidday,
				dosageEvening,
				dosageNight,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel),
				new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault)
			));

			if (result == null)
			{
				resultDosage1 = null;
				resultDosage2 = null;
				resultDosage3 = null;
				resultDosage4 = null;
				return false;
			}

			resultDosage1 = dosageMorning.Value;
			resultDosage2 = dosageMidday.Value;
			resultDosage3 = dosageEvening.Value;
			resultDosage4 = dosageNight.Value;
			return true;
		}

		/// <summary>
		/// Like Text, but it also requires a non-blank entry, and both validators are recomputed on
		/// each validation run. In the character check, a null text makes the lifted Contains null,
		/// and ?? true turns that into a pass. With disallowedCharacters {'&lt;'} and the text
		/// "a&lt;b", Contains gives true and its negation false, so the message turns invalid.
		/// </summary>
		public static bool DosageText(string title, string text, int maxLength, int maxLines, char[] disallowedCharacters, out string resultText)
		{
			DialogTextBox txtText = new DialogTextBox(text, null)
			{
				IsFocused = true,
				MaxLength = maxLength,
				MaxLines = maxLines
			};
			DialogValidationMessage valDisallowedCharacters = new DialogValidationMessage(ValidationMessages.Text.InvalidCharacters(disallowedCharacters));
			DialogValidationMessage valEmpty = new DialogValidationMessage("Feld darf nicht leer sein.");
			DialogResult result = Show(new Dialog(title, txtText, valDisallowedCharacters, valEmpty, new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel), new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault))
			{
				ValidateCallback = result =>
				{
					// The IsNullOrEmpty check comes first, so an absent character list passes
					// without scanning the text.
					valDisallowedCharacters.IsValid = disallowedCharacters.IsNullOrEmpty() || disallowedCharacters.All(c => !txtText.Text?.Contains(c) ?? true);
					valEmpty.IsValid = !string.IsNullOrWhiteSpace(txtText.Text);
				}
			});
			if (result == null)
			{
				resultText = null;
				return false;
			}
			// On confirm the text is returned through ToNullIfEmpty. On cancel resultText is null
			// and the method returns false.
			resultText = txtText.Text?.ToNullIfEmpty();
			return true;
		}

		/// <summary>
		/// Free-text input with only the disallowed-character check. An empty or blank entry is
		/// accepted, and a null text comes back as null while the method still returns true.
		/// </summary>
		public static bool Text(string title, string text, int maxLength, int maxLines, char[] disallowedCharacters, out string resultText)
		{
			DialogTextBox txtText = new DialogTextBox(text, null)
			{
				IsFocused = true,
				MaxLength = maxLength,
				MaxLines = maxLines
			};
			DialogValidationMessage valDisallowedCharacters = new DialogValidationMessage(ValidationMessages.Text.InvalidCharacters(disallowedCharacters));
			DialogResult result = Show(new Dialog(title, txtText, valDisallowedCharacters, new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel), new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault))
			{
				ValidateCallback = result =>
				{
					valDisallowedCharacters.IsValid = disallowedCharacters.IsNullOrEmpty() || disallowedCharacters.All(c => !txtText.Text?.Contains(c) ?? true);
				}
			});
			if (result == null)
			{
				resultText = null;
				return false;
			}
			resultText = txtText.Text?.ToNullIfEmpty();
			return true;
		}

		/// <summary>
		/// Sofern fullName nicht gesetzt ist, lautet der Titel "Neues Passwort festlegen,
		/// sonst "Neues Passwort für [fullName] festlegen". Wenn der Dialog mit "OK" bestätigt wird, so wird das neue Passwort zurückgeliefert, 
		/// ansonsten null.
		/// </summary>
		public static string CreatePassword(string fullName)
		{
			DialogPasswordBox txtPassword = new DialogPasswordBox()
			{
				IsFocused = true
			};
			DialogValidationMessage valPasswordRequired = new DialogValidationMessage("Bitte geben Sie ein Passwort ein");
			DialogValidationMessage valPassword = new DialogValidationMessage("Passwort muss zwischen 6-20 Zeichen lang sein und Groß-, Kleinbuchstaben, Zahlen sowie Sonderzeichen enthalten");
			DialogPasswordBox txtPasswordRepeat = new DialogPasswordBox();
			DialogValidationMessage valPasswordRepeat = new DialogValidationMessage("Passwortwiederholung stimmt nicht überein");

			var dialog = new Dialog(
				fullName == null ? "Neues Passwort festlegen" : "Neues Passwort für " + fullName + " festlegen",
				new DialogTextBlock("Neues Passwort") { Margin = new Thickness(0, 10, 0, 0) },
				txtPassword, valPasswordRequired, valPassword,
				new DialogTextBlock("Neues Passwort wiederholen") { Margin = new Thickness(0, 10, 0, 0) },
				txtPasswordRepeat, valPasswordRepeat,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel),
				new DialogButton("Passwort festlegen", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault)
			)
			{
				ValidateCallback = result =>
				{
					// Null passwords become empty strings, so the checks and the comparison always
					// work on strings. Two empty boxes therefore compare equal, and only the
					// required and format checks flag them.
					string password = txtPassword.Password ?? "";
					string passwordRepeat = txtPasswordRepeat.Password ?? "";
					// These checks only switch messages to false; nothing in this callback sets
					// them back to true.
					if (!DataValidation.Mandatory(password))
					{
						valPasswordRequired.IsValid = false;
					}
					if (!DataValidation.Password(password))
					{
						valPassword.IsValid = false;
					}
					if (password != passwordRepeat)
					{
						valPasswordRepeat.IsValid = false;
					}
				}
			};
			DialogResult result = Show(dialog);
			if (result == null)
				return null;
			// On confirm the first box's password is returned. The repeat box is used only for the
			// comparison.
			return txtPassword.Password;
		}


		/// <summary>
		/// Unlike CreatePassword, the change is carried out while the dialog is open. Once the
		/// local checks pass, changePassword is called with the current and the new password, and
		/// its outcome is shown inside the dialog. Show's result is discarded, so the caller learns
		/// the outcome only through its own changePassword delegate.
		/// </summary>
		public static void ChangePassword(string fullName, Func<string, string, bool> changePassword)
		{
			DialogPasswordBox txtCurrentPassword = new DialogPasswordBox() { IsFocused = true, AutomationId = "Popup_ChangePassword_CurrentPassword" };
			DialogValidationMessage valCurrentPasswordRequired = new DialogValidationMessage("Bitte geben Sie das aktuelle Passwort ein");
			DialogValidationMessage valCurrentPasswordInvalid = new DialogValidationMessage("Aktuelles Passwort ist ungültig");
			DialogValidationMessage valCurrentPasswordError = new DialogValidationMessage("Bei der Passwortänderung ist ein Fehler aufgetreten");
			DialogPasswordBox txtPassword = new DialogPasswordBox() { AutomationId = "Popup_ChangePassword_NewPassword" };
			DialogValidationMessage valPasswordRequired = new DialogValidationMessage("Bitte geben Sie ein Passwort ein");
			DialogValidationMessage valPassword = new DialogValidationMessage("Passwort muss zwischen 6-20 Zeichen lang sein und Groß-, Kleinbuchstaben, Zahlen sowie Sonderzeichen enthalten");
			DialogPasswordBox txtPasswordRepeat = new DialogPasswordBox() { AutomationId = "Popup_ChangePassword_NewPasswordRepeat" };
			DialogValidationMessage valPasswordRepeat = new DialogValidationMessage("Passwortwiederholung stimmt nicht überein");
			Show(new Dialog(fullName == null ? "Passwort ändern" : "Passwort von " + fullName + " ändern",
				new DialogTextBlock("Aktuelles Passwort") { Margin = new Thickness(0, 10, 0, 0) },
				txtCurrentPassword, valCurrentPasswordRequired, valCurrentPasswordInvalid, valCurrentPasswordError,
				new DialogTextBlock("Neues Passwort") { Margin = new Thickness(0, 10, 0, 0) },
				txtPassword, valPasswordRequired, valPassword,
				new DialogTextBlock("Neues Passwort wiederholen") { Margin = new Thickness(0, 10, 0, 0) },
				txtPasswordRepeat, valPasswordRepeat,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel) { AutomationId = "Popup_ChangePassword_Cancel" },
				new DialogButton("Passwort festlegen", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault) { AutomationId = "Popup_ChangePassword_SetPassword" }
			)
			{
				AutomationId = "Popup_ChangePassword",
				ValidateCallback = result =>
				{
					// Null entries become empty strings before any check, as in CreatePassword.
					string currentPassword = txtCurrentPassword.Password ?? "";
					string password = txtPassword.Password ?? "";
					string passwordRepeat = txtPasswordRepeat.Password ?? "";
					if (!DataValidation.Mandatory(currentPassword))
					{
						valCurrentPasswordRequired.IsValid = false;
					}
					if (!DataValidation.Mandatory(password))
					{
						valPasswordRequired.IsValid = false;
					}
					if (!DataValidation.Password(password))
					{
						valPassword.IsValid = false;
					}
					if (password != passwordRepeat)
					{
						valPasswordRepeat.IsValid = false;
					}
					// IsValid covers the checks just run and also the invalid and error messages
					// for the current password, which an earlier attempt may have set to false.
					if (result.Dialog.IsValid)
					{
						// Lowering GlobalIsValid and raising IsBusy mark the dialog as waiting
						// until the completion delegate restores both.
						result.Dialog.GlobalIsValid = false;
						result.Dialog.IsBusy = true;
						// The first delegate runs changePassword and turns any exception into a
						// null result. The second delegate receives that bool? and updates the
						// dialog.
						Async.Create(delegate
						{
							try
							{
								return changePassword(currentPassword, password);
							}
							catch
							{
								return (bool?)null;
							}
						}).Run(delegate (bool? success)
						{
							result.Dialog.GlobalIsValid = true;
							result.Dialog.IsBusy = false;
							// null, meaning an exception, shows the general error. A completed
							// call clears that error and sets the invalid-password message to the
							// returned value. So false flags the current password, and true clears
							// that message and closes the dialog through Parent.
							if (!success.HasValue)
							{
								valCurrentPasswordError.IsValid = false;
							}
							else
							{
								valCurrentPasswordError.IsValid = true;
								valCurrentPasswordInvalid.IsValid = success.Value;
								if (success.Value)
								{
									result.Dialog.Parent.CloseDialog();
								}
							}
						});
					}
				}
			});
		}

		/// <summary>
		/// Lets the user choose between free text and a template code from lookup, using two radio
		/// buttons in the group "Mode". A null code starts in free-text mode; any other code starts
		/// in template mode with that code preselected. On confirm exactly one out is filled:
		/// resultText in text mode, through ToNullIfEmpty, or resultCode from the combo box's
		/// SelectedItem in template mode.
		/// </summary>
		public static bool MedPlanLookup(string title, MedPlanLookupValue[] lookup, int textMaxLength, char[] disallowedCharacters, string code, string text, out string resultCode, out string resultText)
		{
			DialogRadioButton radModeText = new DialogRadioButton("Freitext", "Mode", isChecked:  (code == null));
			DialogTextBox txtText = new DialogTextBox(text, null, new Thickness(20, 5, 0, 0)) {  MaxLength = textMaxLength };
			DialogValidationMessage valDisallowedCharacters = new DialogValidationMessage(ValidationMessages.Text.InvalidCharacters(disallowedCharacters), new Thickness(20, 0, 0, 0));
			DialogRadioButton radModeCode = new DialogRadioButton("Vorlage", "Mode", isChecked:  (code != null), margin: new Thickness(0, 10, 0, 0));
			// The combo box entries are built from the Code and Name of each lookup entry.
			DialogComboBox cmbCode = new DialogComboBox(lookup.Select(entry => Tuple.Create(entry.Code, entry.Name)).ToDictionary(), code, new Thickness(20, 5, 0, 0));
			// Focus goes to the input that belongs to the initially checked mode.
			if (radModeText.IsChecked)
			{
				txtText.IsFocused = true;
			}
			else if (radModeCode.IsChecked)
			{
				cmbCode.IsFocused = true;
			}
			// Keeps only the active mode's input enabled. It is run once right away because the
			// CheckedChanged handlers react only to later changes.
			Action enableControls = () =>
			{
				txtText.IsEnabled = radModeText.IsChecked;
				cmbCode.IsEnabled = radModeCode.IsChecked;
			};
			radModeText.CheckedChanged += (sender, e) => enableControls();
			radModeCode.CheckedChanged += (sender, e) => enableControls();
			enableControls();


			DialogResult result = Show(new Dialog(title,
				radModeText, txtText, valDisallowedCharacters,
				radModeCode, cmbCode,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel),
				new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault)
			)
			{
				ValidateCallback = result =>
				{
					// The character check runs in both modes, on the text box even while it is
					// disabled.
					valDisallowedCharacters.IsValid = disallowedCharacters.IsNullOrEmpty() || disallowedCharacters.All(c => !txtText.Text?.Contains(c) ?? true);
				}
			});
			if (result != null)
			{
				if (radModeText.IsChecked)
				{
					resultText = txtText.Text?.ToNullIfEmpty();
					resultCode = null;
					return true;
				}
				else if (radModeCode.IsChecked)
				{
					resultText = null;
					resultCode = (string)cmbCode.SelectedItem;
					return true;
				}
			}
			// Reached on cancel, and also when neither radio button is checked; both outs are null
			// then.
			resultText = null;
			resultCode = null;
			return false;
		}

		/// <summary>
		/// Same two-mode layout as MedPlanLookup, but the templates are plain strings used as both
		/// key and label, and the result is always one string. The mode depends on exact
		/// membership: with lookup {"1-0-1"}, the text "1-0-1" starts in template mode with that
		/// entry selected. The text "1-0-2" starts in free-text mode with no selection. The text
		/// box is filled with text in either mode.
		/// </summary>
		public static bool MedPlanText(string title, string[] lookup, int textMaxLength, int textMaxLines, char[] disallowedCharacters, string text, out string resultText)
		{
			DialogRadioButton radModeText = new DialogRadioButton("Freitext", "Mode", isChecked:  (!lookup.Contains(text)));
			DialogTextBox txtText = new DialogTextBox(text, null, new Thickness(20, 5, 0, 0)) { MaxLength = textMaxLength, MaxLines = textMaxLines };
			DialogValidationMessage valDisallowedCharacters = new DialogValidationMessage(ValidationMessages.Text.InvalidCharacters(disallowedCharacters), new Thickness(20, 0, 0, 0));
			DialogRadioButton radModeLookup = new DialogRadioButton("Vorlage", "Mode", isChecked:  (!radModeText.IsChecked), margin: new Thickness(0, 10, 0, 0));
			DialogComboBox cmbLookup = new DialogComboBox(lookup.Select(entry => Tuple.Create(entry, entry)).ToDictionary(), (radModeLookup.IsChecked ? text : null), new Thickness(20, 5, 0, 0));
			if (radModeText.IsChecked)
			{
				txtText.IsFocused = true;
			}
			else if (radModeLookup.IsChecked)
			{
				cmbLookup.IsFocused = true;
			}
			Action enableControls = () =>
			{
				txtText.IsEnabled = radModeText.IsChecked;
				cmbLookup.IsEnabled = radModeLookup.IsChecked;
			};
			radModeText.CheckedChanged += (sender, e) => enableControls();
			radModeLookup.CheckedChanged += (sender, e) => enableControls();
			enableControls();


			DialogResult result = Show(new Dialog(title,
				radModeText, txtText, valDisallowedCharacters,
				radModeLookup, cmbLookup,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel),
				new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault)
			)
			{
				ValidateCallback = result =>
				{
					valDisallowedCharacters.IsValid = disallowedCharacters.IsNullOrEmpty() || disallowedCharacters.All(c => !txtText.Text?.Contains(c) ?? true);
				}
			});
			if (result != null)
			{
				if (radModeText.IsChecked)
				{
					resultText = txtText.Text?.ToNullIfEmpty();
					return true;
				}
				else if (radModeLookup.IsChecked)
				{
					// In template mode the selected item is returned as it is. In text mode the
					// text goes through ToNullIfEmpty.
					resultText = (string)cmbLookup.SelectedItem;
					return true;
				}
			}
			resultText = null;
			return false;
		}

		/// <summary>
		/// Asks for an end-of-month date, starting on the current month and year. Returns the
		/// picked date, or null on cancel.
		/// </summary>
		public static DateTime? EndOfMonthDate(string title, string text)
		{
			DialogEndOfMonthDatePicker datDate = new DialogEndOfMonthDatePicker(DateTime.Today.Month, DateTime.Today.Year) { AutomationId = "Popup_NoteCancellation_Date" };
			DialogValidationMessage valDate = new DialogValidationMessage("Datum ist ein Pflichtfeld");
			DialogValidationMessage valDateFuture = new DialogValidationMessage("Datum muss in der Zukunft liegen");
			DialogResult result = Show(new Dialog(title,
				new DialogTextBlock(text) {Margin= new Thickness(0, 0, 0, 10) },
				datDate, valDate, valDateFuture,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel) { AutomationId = "Popup_NoteCancellation_Cancel_Button" },
				new DialogButton("Kündigung vormerken", GalsavanButtonStyle.Warning, DialogButtonOptions.IsDefault) { AutomationId = "Popup_NoteCancellation_NoteCancellation_Button" }
			)
			{
				ValidateCallback = result =>
				{
					valDate.IsValid = datDate.AsDate() != null;
					// The future check is set valid when no date is picked, so only the required
					// message shows. Otherwise DateIsFuture checks the date against a reference
					// derived from today through GetPart(MonthOfYear), plus one month, minus one
					// day.
					valDateFuture.IsValid = !valDate.IsValid || 
						DataValidation.DateIsFuture(datDate.AsDate(), DateTime.Today.GetPart(DateTimePart.MonthOfYear).AddMonths(1).SubtractDays(1));
				}
			});
			if (result == null)
			{
				return null;
			}
			return datDate.AsDate();
		}
		
		/// <summary>
		/// type selects the mode. "GalsavanHmvProduct" shows code plus product number and enables
		/// the product option, and "GalsavanHaevgAuxiliaryType" preselects the product group.
		/// Cancelling returns null.
		/// </summary>
		public static GalsavanHmvProduct HMVProduct(string code, string productNumber, string type, string name, string companyName)
		{
			// In product mode the displayed position number is code and productNumber joined by a
			// dot; for example, "12.34" and "5" give "12.34.5". In any other mode it is code
			// alone.
			string positionnummerValue = code;
			Dictionary<string, string> dictionary = new Dictionary<string, string>
				{
					{ "Kein", "Kein" },
					{ "1-2 Wochen", "1-2 Wochen" },
					{ "1 Monat", "1 Monat" },
					{ "3 Monate", "3 Monate" },
					{ "6 Monate", "6 Monate" }
				};
			if (type == "GalsavanHmvProduct")
			{
				positionnummerValue = code + "." + productNumber;
			}
			// The product radio is enabled only in product mode, so a product-group entry cannot
			// be switched to product. For any other type, neither radio starts checked.
			DialogRadioButton radTypeProductgroup = new DialogRadioButton("Produktgruppe", "Type", (type == "GalsavanHaevgAuxiliaryType"), margin: new Thickness(0, 10, 0, 0));
			DialogRadioButton radTypeProduct = new DialogRadioButton("Produkt", "Type", (type == "GalsavanHmvProduct"), margin: new Thickness(0, 10, 0, 0)) { IsEnabled = (type == "GalsavanHmvProduct") };
			DialogTextBlock tbPositionNumber = new DialogTextBlock("Positionsnummer", new Thickness(0, 10, 0, 0));
			DialogTextBlock tbPositionNumberValue = new DialogTextBlock(positionnummerValue, new Thickness(0, 10, 0, 0), new Thickness(1));
			DialogTextBlock tbName = new DialogTextBlock("Name", new Thickness(0, 10, 0, 0));
			DialogTextBlock tbNameValue = new DialogTextBlock(name, new Thickness(0, 10, 0, 0), new Thickness(1));
			DialogTextBlock tbPeriod = new DialogTextBlock("Zeitraum*", new Thickness(0, 10, 0, 0));
			// The period starts on "Kein". The choices are fixed and serve as both key and label.
			DialogComboBox cmbPeriod = new DialogComboBox(dictionary, "Kein", new Thickness(0, 10, 0, 0));
			DialogValidationMessage valPeriodRequired = new DialogValidationMessage("Die Auswahl von einem Zeitraum ist erforderlich", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbAmount = new DialogTextBlock("Anzahl*", new Thickness(0, 10, 0, 0));
			DialogNumericUpDown nudAmount = new DialogNumericUpDown(null, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valAmountRequired = new DialogValidationMessage("Die Anzahl ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbCondition = new DialogTextBlock("Diagnose*", new Thickness(0, 10, 0, 0));
			DialogTextBox txtCondition = new DialogTextBox(null, null, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valConditionRequired = new DialogValidationMessage("Die Diagnose ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbNote = null;
			DialogTextBlock tbJustification = new DialogTextBlock("Begründung", new Thickness(0, 10, 0, 0));
			DialogTextBox txtJustification = new DialogTextBox(null, null, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valJustificationRequired = new DialogValidationMessage("Die Begründung ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			// The note is created only when the position number contains ".99.99." in product
			// mode. Otherwise tbNote stays null, the Dialog constructor drops it from the control
			// list, and the justification label has no asterisk.
			if (positionnummerValue.IndexOf(".99.99.") > -1 && type == "GalsavanHmvProduct")
			{
				tbNote = new DialogTextBlock(HmvProductNote, new Thickness(0, 20, 0, 20));
				tbJustification.Text = "Begründung*";
			}
			// Refreshes the position number for the checked mode, then shows or clears the note.
			// The justification is mandatory only while the note has text; clearing the note also
			// resets the justification message and label.
			Action<string, string> updateValues = (classificationCode, productCode) =>
			{
				if (radTypeProductgroup.IsChecked)
				{
					tbPositionNumberValue.Text = classificationCode;
				}
				if (radTypeProduct.IsChecked && !string.IsNullOrEmpty(productCode))
				{
					tbPositionNumberValue.Text = classificationCode + "." + productCode;
				}
				if (tbPositionNumberValue.Text?.IndexOf(".99.99.") > -1 && radTypeProduct.IsChecked)
				{
					tbNote.Text = HmvProductNote;
					tbJustification.Text = "Begründung*";
				}
				else if (tbNote != null)
				{
					tbNote.Text = null;
					valJustificationRequired.IsValid = true;
					tbJustification.Text = "Begründung";
				}
			};
			// Switching to the product group passes no product code, so only the classification
			// code is shown.
			radTypeProductgroup.CheckedChanged += delegate
			{
				updateValues(code, null);
			};
			radTypeProduct.CheckedChanged += delegate
			{
				updateValues(code, productNumber);
			};

			DialogResult result = Show(new Dialog("Verordnung", 
				radTypeProductgroup, radTypeProduct, tbNote,
				tbPositionNumber, tbPositionNumberValue, tbName, 
				tbNameValue, tbPeriod, cmbPeriod, valPeriodRequired, tbAmount, nudAmount, valAmountRequired, tbCondition, txtCondition, valConditionRequired, tbJustification, txtJustification, valJustificationRequired,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel),
				new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault)
				)
			{
				ValidateCallback = result =>
				{
					if (!DataValidation.Mandatory(cmbPeriod.SelectedItem?.ToString()?.Trim()))
					{
						valPeriodRequired.IsValid = false;
					}
					if (!nudAmount.Value.HasValue)
					{
						valAmountRequired.IsValid = false;
					}
					if (!DataValidation.Mandatory(txtCondition.Text?.Trim()))
					{
						valConditionRequired.IsValid = false;
					}
					// The justification is checked only while the note is present and has text,
					// which matches the asterisk on its label.
					if (tbNote?.Text != null)
					{
						if (!DataValidation.Mandatory(txtJustification.Text?.Trim()))
						{
							valJustificationRequired.IsValid = false;
						}
					}
				},
				ShowReqMessage = true
			});
			if (result == null)
			{
				return null;
			}
			return new GalsavanHmvProduct();
		}
		
		/// <summary>
		/// Same form as HMVProduct, but driven by an existing product: product mode applies when
		/// HmvProductCode is set. The radios only change the displayed position number and name.
		/// The returned product copies the incoming codes and name unchanged and takes period,
		/// amount, condition and justification from the form, with both texts trimmed.
		/// </summary>
		public static GalsavanHmvProduct AddHMVProduct(GalsavanHmvProduct product)
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>
				{
					{ "Kein", "Kein" },
					{ "1-2 Wochen", "1-2 Wochen" },
					{ "1 Monat", "1 Monat" },
					{ "3 Monate", "3 Monate" },
					{ "6 Monate", "6 Monate" }
				};
			DialogRadioButton radTypeProductgroup = new DialogRadioButton("Produktgruppe", "Type", (product.HmvProductCode.IsNullOrEmpty()), margin: new Thickness(0, 10, 0, 0));
			DialogRadioButton radTypeProduct = new DialogRadioButton("Produkt", "Type", (!product.HmvProductCode.IsNullOrEmpty()), margin: new Thickness(0, 10, 0, 0)) { IsEnabled =  (!product.HmvProductCode.IsNullOrEmpty()) };
			DialogTextBlock tbPositionNumber = new DialogTextBlock("Positionsnummer", new Thickness(0, 10, 0, 0));
			DialogTextBlock tbPositionNumberValue = new DialogTextBlock(product.Code, new Thickness(0, 10, 0, 0), new Thickness(1));
			DialogTextBlock tbName = new DialogTextBlock("Name", new Thickness(0, 10, 0, 0));
			DialogTextBlock tbNameValue = new DialogTextBlock(product.Name, new Thickness(0, 10, 0, 0), new Thickness(1));
			DialogTextBlock tbPeriod = new DialogTextBlock("Zeitraum*", new Thickness(0, 10, 0, 0));
			DialogComboBox cmbPeriod = new DialogComboBox(dictionary, product.Period, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valPeriodRequired = new DialogValidationMessage("Die Auswahl von einem Zeitraum ist erforderlich", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbAmount = new DialogTextBlock("Anzahl*", new Thickness(0, 10, 0, 0));
			DialogNumericUpDown nudAmount = new DialogNumericUpDown(product.Amount, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valAmountRequired = new DialogValidationMessage("Die Anzahl ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbCondition = new DialogTextBlock("Diagnose*", new Thickness(0, 10, 0, 0));
			DialogTextBox txtCondition = new DialogTextBox(product.Condition, null, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valConditionRequired = new DialogValidationMessage("Die Diagnose ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbNote = null;
			DialogTextBlock tbJustification = new DialogTextBlock("Begründung", new Thickness(0, 10, 0, 0));
			DialogTextBox txtJustification = new DialogTextBox(product.Justification, null, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valJustificationRequired = new DialogValidationMessage("Die Begründung ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			// The note needs both a ".99.99." code and a product code. product.Code must not be
			// null, because IndexOf is called on it.
			if (product.Code.IndexOf(".99.99.") > -1)
			{
				if (!product.HmvProductCode.IsNullOrEmpty())
				{
					tbNote = new DialogTextBlock(HmvProductNote, new Thickness(0, 20, 0, 20));
					tbJustification.Text = "Begründung*";
				}
			}
			// Unlike HMVProduct, this also swaps the displayed name: the classification name in
			// product-group mode, the product name in product mode.
			Action<string, string, string, string> updateValues = (classificationCode, productCode, classificationName, productName) =>
			{
				if (radTypeProductgroup.IsChecked)
				{
					tbPositionNumberValue.Text = classificationCode;
					tbNameValue.Text = classificationName;
				}
				if (radTypeProduct.IsChecked && !string.IsNullOrEmpty(productCode))
				{
					tbPositionNumberValue.Text = classificationCode + "." + productCode;
					tbNameValue.Text = productName;
				}
				if (tbPositionNumberValue.Text?.IndexOf(".99.99.") > -1 && radTypeProduct.IsChecked)
				{
					tbNote.Text = HmvProductNote;
					tbJustification.Text = "Begründung*";
				}
				else if (tbNote != null)
				{
					tbNote.Text = null;
					valJustificationRequired.IsValid = true;
					tbJustification.Text = "Begründung";
				}
			};
			radTypeProductgroup.CheckedChanged += delegate
			{
				// Product-group mode passes no product code or product name, so the label shows
				// only the classification.
				updateValues(product.HmvClassificationCode, null, product.HmvClassificationName, null);
			};
			radTypeProduct.CheckedChanged += delegate
			{
				updateValues(product.HmvClassificationCode, product.HmvProductCode, product.HmvClassificationName, product.Name);
			};

			DialogResult result = Show(new Dialog("Verordnung",
				radTypeProductgroup, radTypeProduct, tbNote,
				tbPositionNumber, tbPositionNumberValue, tbName, 
				tbNameValue, tbPeriod, cmbPeriod, valPeriodRequired, tbAmount, nudAmount, valAmountRequired, tbCondition, txtCondition, valConditionRequired, tbJustification, txtJustification, valJustificationRequired,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel),
				new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault)
				)
			{
				ValidateCallback = result =>
				{
					if (!DataValidation.Mandatory(cmbPeriod.SelectedItem?.ToString()?.Trim()))
					{
						valPeriodRequired.IsValid = false;
					}
					if (!nudAmount.Value.HasValue)
					{
						valAmountRequired.IsValid = false;
					}
					if (!DataValidation.Mandatory(txtCondition.Text?.Trim()))
					{
						valConditionRequired.IsValid = false;
					}
					if (tbNote?.Text != null)
					{
						if (!DataValidation.Mandatory(txtJustification.Text?.Trim()))
						{
							valJustificationRequired.IsValid = false;
						}
					}
				},
				ShowReqMessage = true
			});
			if (result == null)
			{
				return null;
			}
			return new GalsavanHmvProduct
			{
				Name = product.Name,
				CompanyName = product.CompanyName,
				HmvClassificationCode = product.HmvClassificationCode,
				HmvProductCode = product.HmvProductCode,
				QuestionnaireCode = product.QuestionnaireCode,
				AuxiliaryFlag = product.AuxiliaryFlag,
				Description = product.Description,
				Articles = product.Articles,
				Period = cmbPeriod.SelectedItem?.ToString(),
				Amount = (int)nudAmount.Value.Value,
				Condition = txtCondition.Text?.Trim(),
				Justification = txtJustification.Text?.Trim(),
				ProductGroupId = product.ProductGroupId,
				PlaceId = product.PlaceId,
				SubGroupId = product.SubGroupId,
				TypeId = product.TypeId
			};
		}

		/// <summary>
		/// Edits only period, amount, condition and justification of an existing product. There are
		/// no mode radios, and any note is fixed for the dialog's lifetime, using the same
		/// ".99.99." and product-code rule as AddHMVProduct.
		/// </summary>
		public static GalsavanHmvProduct EditHMVProduct(GalsavanHmvProduct product)
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>
				{
					{ "Kein", "Kein" },
					{ "1-2 Wochen", "1-2 Wochen" },
					{ "1 Monat", "1 Monat" },
					{ "3 Monate", "3 Monate" },
					{ "6 Monate", "6 Monate" }
				};
			DialogTextBlock tbPositionNumber = new DialogTextBlock("Positionsnummer", new Thickness(0, 10, 0, 0));
			DialogTextBlock tbPositionNumberValue = new DialogTextBlock(product.Code, new Thickness(0, 10, 0, 0), new Thickness(1));
			DialogTextBlock tbName = new DialogTextBlock("Name", new Thickness(0, 10, 0, 0));
			DialogTextBlock tbNameValue = new DialogTextBlock(product.Name, new Thickness(0, 10, 0, 0), new Thickness(1));
			DialogTextBlock tbPeriod = new DialogTextBlock("Zeitraum*", new Thickness(0, 10, 0, 0));
			DialogComboBox cmbPeriod = new DialogComboBox(dictionary, product.Period, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valPeriodRequired = new DialogValidationMessage("Die Auswahl von einem Zeitraum ist erforderlich", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbAmount = new DialogTextBlock("Anzahl*", new Thickness(0, 10, 0, 0));
			DialogNumericUpDown nudAmount = new DialogNumericUpDown(product.Amount, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valAmountRequired = new DialogValidationMessage("Die Anzahl ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbCondition = new DialogTextBlock("Diagnose*", new Thickness(0, 10, 0, 0));
			DialogTextBox txtCondition = new DialogTextBox(product.Condition, null, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valConditionRequired = new DialogValidationMessage("Die Diagnose ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			DialogTextBlock tbNote = null;
			DialogTextBlock tbJustification = new DialogTextBlock("Begründung", new Thickness(0, 10, 0, 0));
			DialogTextBox txtJustification = new DialogTextBox(product.Justification, null, new Thickness(0, 10, 0, 0));
			DialogValidationMessage valJustificationRequired = new DialogValidationMessage("Die Begründung ist ein Pflichtfeld", new Thickness(20, 5, 0, 0));
			if (product.Code.IndexOf(".99.99.") > -1)
			{
				if (!product.HmvProductCode.IsNullOrEmpty())
				{
					tbNote = new DialogTextBlock(HmvProductNote, new Thickness(0, 20, 0, 20));
					tbJustification.Text = "Begründung*";
				}
			}
			
			DialogResult result = Show(new Dialog("Verordnung",
				tbNote,
				tbPositionNumber, tbPositionNumberValue, tbName, 
				tbNameValue, tbPeriod, cmbPeriod, valPeriodRequired, tbAmount, nudAmount, valAmountRequired, tbCondition, txtCondition, valConditionRequired, tbJustification, txtJustification, valJustificationRequired,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel),
				new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault)
				)
			{
				ValidateCallback = result =>
				{
					if (!DataValidation.Mandatory(cmbPeriod.SelectedItem?.ToString()?.Trim()))
					{
						valPeriodRequired.IsValid = false;
					}
					if (!nudAmount.Value.HasValue)
					{
						valAmountRequired.IsValid = false;
					}
					if (!DataValidation.Mandatory(txtCondition.Text?.Trim()))
					{
						valConditionRequired.IsValid = false;
					}
					// tbNote never changes here, so the justification is required exactly when the
					// note was created.
					if (tbNote?.Text != null)
					{
						if (!DataValidation.Mandatory(txtJustification.Text?.Trim()))
						{
							valJustificationRequired.IsValid = false;
						}
					}
				},
				ShowReqMessage = true
			});
			if (result == null)
			{
				return null;
			}
			// As in AddHMVProduct, PlaceId, SubGroupId and TypeId are copied into the result.
			return new GalsavanHmvProduct
			{
				Name = product.Name,
				CompanyName = product.CompanyName,
				HmvClassificationCode = product.HmvClassificationCode,
				HmvProductCode = product.HmvProductCode,
				ProductGroupId = product.ProductGroupId,
				QuestionnaireCode = product.QuestionnaireCode,
				AuxiliaryFlag = product.AuxiliaryFlag,
				Description = product.Description,
				Articles = product.Articles,
				Period = cmbPeriod.SelectedItem?.ToString(),
				Amount = (int)nudAmount.Value.Value,
				Condition = txtCondition.Text?.Trim(),
				Justification = txtJustification.Text?.Trim(),
				PlaceId = product.PlaceId,
				SubGroupId = product.SubGroupId,
				TypeId = product.TypeId
			};
		}

		#endregion

		


		#region License Dialog

		/// <summary>
		/// Returns true only if the cancel-order button was clicked, which is found by comparing
		/// the label text; OK and closing the dialog give false. Renaming that button means
		/// changing the comparison as well.
		/// </summary>
		public static bool LicenseUnderReview()
		{
			DialogTextBlock textBlock = new DialogTextBlock("Sie haben bereits eine Lizenz bestellt, diese befindet sich aktuell in der Überprüfung. Sobald Sie freigeschaltet\r\nwerden, erhalten Sie eine E-Mail. Wir bitten um Ihr Verständnis.\r\n\r\nSollten Sie Ihre Bestellung stornieren wollen, können Sie " + App.ProductName + " ohne Lizenz weiterhin kostenlos zur Recherche\r\nnutzen.");
			Dialog dialog = new Dialog("Lizenzierung", textBlock, new DialogButton("Bestellung stornieren", GalsavanButtonStyle.Warning), new DialogButton("OK", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault));
			// Marked modal, unlike most helpers here.
			dialog.IsModal = true;
			
			DialogResult result = Show(dialog);
			// The ?. chain turns a null result or a missing button into a failed comparison.
			if (result?.Button?.Text == "Bestellung stornieren")
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Collects the data for an offer request, prefilled from the signed-in user when there is
		/// one. All outs are set to empty strings first and then to the user's values, so on cancel
		/// they still hold those prefilled values while the method returns false. vidalId is never
		/// edited and comes only from the user.
		/// </summary>
		public static bool OfferRequest(out string name, out string address, out string mail, out string description, out string phone, out string vidalId)
		{
			name = string.Empty;
			address = string.Empty;
			mail = string.Empty;
			description = string.Empty;
			phone = string.Empty;
			vidalId = string.Empty;

			GalsavanUser user = Singletons.Session.Current.User;
			if (user != null)
			{
				name = user.DisplayNameWithTitle; 
				// The address is built as street, a line break, then postal code and city; the
				// address box allows up to four lines.
				address = user.Street + Environment.NewLine + user.ZipCode + " " + user.City;
				mail = user.Email;
				phone = user.Phone;
				vidalId = user.VidalGuid;

			}
			DialogTextBlock tbName = new DialogTextBlock("Name*", new Thickness(0, 0, 0, 0));
			DialogTextBox txtName = new DialogTextBox(name, "", new Thickness(5, 0, 0, 0)) { AutomationId = "Popup_OfferRequest_Name" };
			DialogValidationMessage nameRequired = new DialogValidationMessage("Name ist ein Pflichtfeld", new Thickness(5, 5, 0, 0));

			DialogTextBlock tbAdress = new DialogTextBlock("Adresse*", new Thickness(0, 0, 0, 0));
			DialogTextBox txtAdress = new DialogTextBox(address, "", new Thickness(5, 0, 0, 0)) { MaxLines = 4, AutomationId = "Popup_OfferRequest_Adress" };
			DialogValidationMessage addressRequired = new DialogValidationMessage("Adresse ist ein Pflichtfeld", new Thickness(5, 5, 0, 0));

			DialogTextBlock tbMail = new DialogTextBlock("E-Mail*", new Thickness(0, 0, 0, 0));
			DialogTextBox txtMail = new DialogTextBox(mail, "", new Thickness(5, 0, 0, 0)) { AutomationId = "Popup_OfferRequest_Mail" };
			DialogValidationMessage mailRequired = new DialogValidationMessage("E-Mail ist ein Pflichtfeld", new Thickness(5, 5, 0, 0));

			DialogTextBlock tbPhone = new DialogTextBlock("Telefon", new Thickness(0, 0, 0, 0));
			DialogTextBox txtPhone = new DialogTextBox(phone, "", new Thickness(5, 0, 0, 0)) { AutomationId = "Popup_OfferRequest_Phone" };
			
			DialogTextBlock tbDescription = new DialogTextBlock("Beschreibung*", new Thickness(0, 0, 0, 0));
			// The description box is the only multi-line box here and is limited to 800
			// characters.
			DialogMultiTextBox txtDescription = new DialogMultiTextBox(description, "", new Thickness(5, 0, 0, 0)) { Height= 120, Width= 350, MaxLength = 800, AutomationId = "Popup_OfferRequest_Description" };
			DialogValidationMessage descriptionRequired = new DialogValidationMessage("Beschreibung ist ein Pflichtfeld", new Thickness(5, 5, 0, 0));

			DialogResult result = Show(new Dialog("Individuelles Angebot anfordern",
				tbName, txtName, nameRequired,
				tbAdress, txtAdress, addressRequired,
				tbMail, txtMail, mailRequired,
				tbPhone, txtPhone,
				tbDescription, txtDescription, descriptionRequired,
				new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel) { AutomationId = "Popup_OfferRequest_Cancel_Button" },
				new DialogButton("Abschicken", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault) { AutomationId = "Popup_OfferRequest_Send_Button" }
				)
			{
				ValidateCallback = result =>
				{
					if (!DataValidation.Mandatory(txtName.Text?.Trim()))
					{
						nameRequired.IsValid = false;
					}
					if (!DataValidation.Mandatory(txtAdress.Text?.Trim()))
					{
						addressRequired.IsValid = false;
					}
					// The format check runs after the required check. When both fail, the format
					// message is the one left on the shared validator.
					if (!DataValidation.Mandatory(txtMail.Text?.Trim()))
					{
						mailRequired.Message = "E-Mail ist ein Pflichtfeld";
						mailRequired.IsValid = false;
					}
					if (!DataValidation.EmailAddress(txtMail.Text?.Trim()))
					{
						mailRequired.Message = "Format der E-Mail-Adresse ist ungültig";
						mailRequired.IsValid = false;
					}
					if (!DataValidation.Mandatory(txtDescription.Text?.Trim()))
					{
						descriptionRequired.IsValid = false;
					}
				},
				IsModal = true,
				ShowReqMessage = true
			});

			if (result == null)
			{
				return false;
			}

			// Only the edited fields are copied back; vidalId keeps its prefilled value.
			name = txtName.Text;
			address = txtAdress.Text;
			mail = txtMail.Text;
			description = txtDescription.Text;
			phone = txtPhone.Text;
		

			return true;
		}
		#endregion

		/// <summary>
		/// Asks for a number of packages, starting at 1, and reports the chosen button through
		/// Event. The add and remove buttons carry the tags "Add" and "Remove". The cancel button
		/// has no tag, so choosing it yields a null Event, while closing without a button yields
		/// "Cancel" with Value 0.
		/// </summary>
		public static DialogResultNumberOfUnits AddFurtherNumberOfUnits(string title, string message, string removeButton, string addButton, string cancelButton)
		{
			int amount = 1;
			List<DialogControl> myControls = new List<DialogControl>() {
				new DialogTextBlock(message)
				{
					Margin = new Thickness(0, 0, 0, 10)
				}
			};

			var tbInfo = new DialogTextBlock("Packungen: ");
			var nudAmount = new DialogNumericUpDown(amount, new Thickness(10, 0, 0, 0)) { Width = 50 };
			
			myControls.Add(new DialogStackPanel(new System.Collections.ObjectModel.ObservableCollection<DialogControl>() { tbInfo, nudAmount }));
			myControls.Add(new DialogButton(cancelButton, GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel));
			myControls.Add(new DialogButton(addButton, GalsavanButtonStyle.Default) { Tag = "Add" });
			myControls.Add(new DialogButton(removeButton, GalsavanButtonStyle.Default) { Tag = "Remove" });

			if (Show(new Dialog(title, myControls.ToArray()) { Icon = "DialogIconConfirmation" }) is { } result)
			{
				// A cleared numeric field counts as 0.
				var val = nudAmount.Value is { } v ? v : 0;
				return new DialogResultNumberOfUnits
				{
					Event = result.Button.Tag?.ToString(),
					Value = Convert.ToInt32(val)
				};
			}

			return new DialogResultNumberOfUnits
			{
				Event = "Cancel",
				Value = 0
			};
		}

		/// <summary>
		/// Lets the user pick a new installation time. On confirm it sends a ScheduleUpdate command
		/// with that time through the session's update service client and returns true; otherwise
		/// it returns false and sends nothing.
		/// </summary>
		public static bool DelayUpdateServiceInstallationTime(TimeSpan scheduledUpdateTime)
		{

			var myControls = new List<DialogControl>()
			{
			};

			var tbInfo = new DialogTextBlock("Neue Uhrzeit: ", new Thickness(0, 10, 0, 0));
			var tpTime = new DialogTimePicker(scheduledUpdateTime, new Thickness(10, 10, 0, 0)) { Width = 100 };

			myControls.Add(new DialogStackPanel(new System.Collections.ObjectModel.ObservableCollection<DialogControl>() { tbInfo, tpTime }));

			var timeValidation = new DialogValidationMessage("Der gewählte Zeitpunkt darf nicht in der Vergangenheit liegen.", new Thickness(5, 5, 0, 0));
			myControls.Add(timeValidation);
			myControls.Add(new DialogButton("Abbrechen", GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel));
			myControls.Add(new DialogButton("Anwenden", GalsavanButtonStyle.Default, DialogButtonOptions.IsDefault) { Tag = "Save" });

			if (Dialog.Show(new Dialog("Neuer Installations-Zeitpunkt", myControls.ToArray())
			{
				ValidateCallback = result =>
				{
					// The time must be set and strictly later than the current time of day: at
					// 14:30, choosing 14:30 fails and 14:31 passes. Only the time of day is
					// compared, so any earlier time of day is rejected.
					if (!tpTime.Value.HasValue || tpTime.Value <= DateTime.Now.TimeOfDay)
					{
						timeValidation.IsValid = false;
					}
				}
			})
			is { } result)
			{
				// The time is read again after the dialog closed. The ! operator tells the
				// compiler the value is present, which the validator above requires.
				Singletons.Session.UpdateServiceClient.SendCommand(new UpdateServiceCommand(UpdateServiceCommandType.ScheduleUpdate)
				{
					Time = tpTime.Value!.Value
				});
				return true;
			}

			return false;
		}

		/// <summary>
		/// Asks for confirmation plus a cancellation date: either the next possible date, which is
		/// the default, or a specific date that starts thirty days from today. The outs start as
		/// next possible date with no specific date, and that is what the caller sees on cancel.
		/// </summary>
		public static bool CancellationConfirmationWithDate(string title, string message, string yesButton, string noButton,
			out bool nextPossibleDate, out DateTime? specificDate)
		{
			nextPossibleDate = true;
			specificDate = null;

			var radDominant = new DialogRadioButton("Zum nächstmöglichen Termin", "CancellationDate", true, margin: new Thickness(0, 10, 0, 0)) { AutomationId = "Dialog_CancellationDate_NextPossible" };
			var radRestricted = new DialogRadioButton("Zu einem bestimmten Datum", "CancellationDate", false, margin: new Thickness(0, 10, 0, 0)) { AutomationId = "Dialog_CancellationDate_Specific" };
			var datSpecific = new DialogDatePicker(DateTime.Today.AddDays(30), new Thickness(20, 5, 0, 0)) { AutomationId = "Dialog_CancellationDate_DatePicker", IsEnabled = false };
			var valDate = new DialogValidationMessage("Bitte wählen Sie ein gültiges Datum.", new Thickness(20, 0, 0, 0));

			// The date picker starts disabled to match the unchecked specific-date radio, and this
			// action keeps the two in step on each change.
			var enableControls = new Action(() =>
			{
				datSpecific.IsEnabled = radRestricted.IsChecked;
			});

			radDominant.CheckedChanged += (s, e) => enableControls();
			radRestricted.CheckedChanged += (s, e) => enableControls();

			var response = Show(new Dialog(title, 
				new DialogTextBlock(message, new Thickness(0, 0, 0, 10)),
				radDominant, radRestricted, datSpecific, valDate,
				new DialogButton(noButton, GalsavanButtonStyle.Light, DialogButtonOptions.IsCancel) { AutomationId = "Dialog_CancellationDate_No_Button" },
				new DialogButton(yesButton, GalsavanButtonStyle.Warning, DialogButtonOptions.IsDefault) { AutomationId = "Dialog_CancellationDate_Yes_Button" }) {
				ValidateCallback = _ =>
				{
					// Only the specific-date mode is validated: today or later passes, and an
					// earlier date shows the message.
					if (radRestricted.IsChecked)
					{
						valDate.IsValid = datSpecific.Value >= DateTime.Today;
					}
					else
					{
						valDate.IsValid = true;
					}
				}
			});
			if (response is not null)
			{
				// specificDate is set only in specific-date mode; nextPossibleDate mirrors the
				// first radio.
				nextPossibleDate = radDominant.IsChecked;
				specificDate = radRestricted.IsChecked ? datSpecific.Value : null;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Icons available to MessageBox and MessageBoxWithCeImage. Their switch maps each value to
		/// a resource key, with None giving no icon.
		/// </summary>
		private enum DialogIcon
		{
			None = 0,
			Information = 1,
			Confirmation = 2,
			Warning = 3,
			Error = 4
		}
	}
}
