namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	using System.ComponentModel;
	
	
			
	/// <title>PrescriptionType</title>
	public enum PrescriptionType
	{
	  
	          [Description("GKV Rezept")]
	          Insured = 0,
	          
	      
	          [Description("GKV Rezept")]
	          DiGA = 1,
	          
	      
	          [Description("Privatrezept")]
	          Private = 2,
	          
	      
	          [Description("Grünes Rezept")]
	          Green = 3,
	          
	      
	          [Description("BtM Rezept")]
	          Narcotic = 4,
	          
	      
	          [Description("T-Rezept")]
	          Thalidomide = 5,
	          
	      
	          [Description("GKV E-Rezept")]
	          InsuredElectronic = 6,
	          
	      
	          [Description("GKV Hilfsmittel")]
	          InsuredAuxiliary = 7,
	      	}
}
