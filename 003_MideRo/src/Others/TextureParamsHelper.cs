/*
 * Carries a texture name with its specular and reflection strengths, all set once by the
 * constructor and read-only afterwards.
 */
namespace MideRo.Others
{
	public class TextureParamsHelper
	{
		public string TextureName { get; private set;}
		public float SpecularPower { get; private set; }
		public float ReflectionPower { get; private set; }
		public TextureParamsHelper(string textureName, float specularPower, float reflectionPower)
		{
			ReflectionPower = reflectionPower;
			SpecularPower = specularPower;
			TextureName = textureName;
		}
	}
}
