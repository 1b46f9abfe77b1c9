namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	using System.ComponentModel;
	
	
			
	/// <title>PatientInsuranceType</title>
	public enum PatientInsuranceType
	{
	  
	          [Description("")]
	          None = 0,
	          
	      
	          [Description("Mitglied")]
	          Member = 1,
	          
	      
	          [Description("Familienversicherter")]
	          Family = 3,
	          
	      
	          [Description("Rentner")]
	          Pensioner = 5,
	      	}
}
