/*
 * Holds the patient and prescription type for the non-electronic prescription popup as
 * change-notifying properties, plus its view, set once by the constructor; there are no commands
 * or save logic.
 */
using System;
using System.Windows.Controls;
using ObnoNix.Models;
using GalsavanData;

namespace Galsavan
{
	public class PopupEditNonElectronicPrescriptionDataViewModel : ViewModelBase
	{
		private PrescriptionType _Type;
		private Patient _Patient;

		public Patient Patient
		{
			get { return _Patient; }
			set { Set(ref _Patient, value, nameof(Patient)); }
		}

		public PrescriptionType Type
		{
			get { return _Type; }
			set { Set(ref _Type, value, nameof(Type)); }
		}





		public PopupEditNonElectronicPrescriptionData View { get; private set; }

		public PopupEditNonElectronicPrescriptionDataViewModel(PopupEditNonElectronicPrescriptionData view)
		{
			View = view;
		}
	}
}
