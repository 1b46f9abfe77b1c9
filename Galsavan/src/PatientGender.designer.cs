namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	using System.ComponentModel;
	
	
			
	/// <title>PatientGender</title>
	public enum PatientGender
	{
	  
	          [Description("")]
	          None = 0,
	          
	      
	          [Description("M")]
	          Male = 1,
	          
	      
	          [Description("W")]
	          Female = 2,
	          
	      
	          [Description("divers")]
	          Diverse = 3,
	          
	      
	          [Description("unbestimmt")]
	          Undefined = 4,
	          
	      
	          [Description("unbekannt")]
	          Unknown = 5,
	      	}
}
