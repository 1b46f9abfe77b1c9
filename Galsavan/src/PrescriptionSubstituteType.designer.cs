namespace Galsavan
{
	using ZalvoVel;
	using ZalvoVel.Data;
	using System.ComponentModel;
	
	
			
	/// <title>PrescriptionSubstituteType</title>
	public enum PrescriptionSubstituteType
	{
	  
	          None = 0,
	          
	      
	          [Description("Ersatzverordnung")]
	          SubstituteRegulation = 1,
	          
	      
	          [Description("Künstliche Befruchtung")]
	          ArtificialInsemination = 2,
	      	}
}
