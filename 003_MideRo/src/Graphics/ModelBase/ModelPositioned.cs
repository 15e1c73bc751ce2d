using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using MideRo.World;
using MideRo.Audio;

namespace MideRo.Graphics.ModelBase
{
    /// <summary>
    /// Contains all the information needed to handle an instance of the loaded Model class
    /// </summary>
    public class ModelPositioned : BasicModel, IChangingPlaceModel, IAudioEmitter
    {
        // A sphere containing the entire model
        public BoundingSphere BoundingSphere;

        /// <summary>
        /// Set by SetBoundingSphereFromRepo as the final radius multiplied by Scale once more.
        /// </summary>
        public float BoundingSphereRadiusReal { get; set; }

        // OrgMoveDistance contains the original, never to be changed value of MoveDistance
        public Vector3 OrgMoveDistance { get; set; }

        // OrgPosition contains the original, never to be changed value of Position
        public Vector3 OrgPosition { get; set; }
        // OrgRotation contains the original, never to be changed value of Rotation
        public Vector3 OrgRotation { get; set; }


        // Speed the model will rotate from current position when it is drawn
        // in updates per second. Use the X, Y, Z properties to determine which direction the model will rotate
        Vector3 _rotationSpeed;
        /// <summary>
        /// Setting the speed rebuilds RotationAllowed. Only components above zero count, so a zero
        /// or negative speed leaves that axis off.
        /// </summary>
        public Vector3 RotationSpeed
        {
            get{ return _rotationSpeed; }
            set
            {
                _rotationSpeed = value;
                RotationAllowed = new BoolVector3( _rotationSpeed.X > 0, _rotationSpeed.Y > 0, _rotationSpeed.Z > 0 );
            }
        }

        // Specifies which axis model can rotate on
        public BoolVector3 RotationAllowed { get; protected set; }

        // Specifies the angles of the model
        public Vector3 RotationMax {get;set;}


        // Specifies which axis model can move on
        public BoolVector3 MoveAllowed { get; protected set; }

        // Speed the model will move forward when it is drawn.
        // Set this to zero to disable moving.
        Vector3 _moveSpeed;
        /// <summary>
        /// Setting the speed rebuilds MoveAllowed. Only components above zero count, so a zero or
        /// negative speed leaves that axis off.
        /// </summary>
        public Vector3 MoveSpeed
        {
            get { return _moveSpeed; }
            set
            {
                _moveSpeed = value;
                MoveAllowed = new BoolVector3( _moveSpeed.X > 0, _moveSpeed.Y > 0, _moveSpeed.Z > 0 );
            }
        }

        // Specifies the amount of the move
        public Vector3 MoveDistance { get; set; }

        public bool EditorIsInLevel { get; set; }

        public int EditorId { get; set; }

        public ModelPositioned()
        {
        }



        public void SetModelAndTextures( Model model, System.Collections.Generic.List<TextureSet> textures )
        {
            //Initialization of ModelPositioned -> BasicModel and its base classes
            Model = model;
            Textures = textures;
        }

        public void SetModelAndTextures(ModelNamed modelNamed)
        {
            Model = modelNamed.Model;
            Textures = modelNamed.Textures;
            BillBoard = modelNamed.BillBoard;
            BillBoardScale = modelNamed.BillBoardScale;
            BillBoardIgnoreRotation = modelNamed.BillBoardIgnoreRotation;
        }

        /// <summary>
        /// Scale, Rotation and Position must be set before calling, since the radius adjustments
        /// and the center read them.
        /// </summary>
        public void SetBoundingSphereFromRepo( BoundingSphere boundingSphere, bool isCrateItem )
        {
            //this sets the sphere, which "checks" if this model is shown on the screen
            BoundingSphere = boundingSphere;

            // A Scale of exactly 1 takes the first branch; only scales below 1 get the 0.9 factor.
            if( isCrateItem )
            {
                //hack: because i use small models as crete items, but like to see them big
                if( Scale >= 1f )
                    //this is enough to keep the items visible on the screen
                    BoundingSphere.Radius *= Scale;
                else if( Scale <= 1f )
                {
                    //crate gets bigger, radius too, so this is to compensate it
                    BoundingSphere.Radius *= 0.9f;
                }
            }


            Matrix world =
                Matrix.CreateScale( Scale, Scale, Scale ) *
                Matrix.CreateRotationX( Rotation.X ) *
                Matrix.CreateRotationY( Rotation.Y ) *
                Matrix.CreateRotationZ( Rotation.Z ) *
                Matrix.CreateFromQuaternion( Quaternion.Identity ) *
                Matrix.CreateTranslation( Position );

            BoundingSphere.Transform( world );

            // The factor grows with large models, e.g. Scale 5 gives 7 while Scale 2 keeps 3.
            if( IsWrongFrustumModel )
            {
                float frustumHackSize = 3f;

                //the bigger the model the bigger the hackSize, otherwise it does not disappear until greater than size * 3
                if( Scale > frustumHackSize )
                    frustumHackSize = Scale + 2;

                BoundingSphere.Radius *= frustumHackSize;
            }
            else if( Scale >= 1 )
                BoundingSphere.Radius *= Scale;

            // The center is always reset to Position here, whatever the repository sphere held.
            BoundingSphere.Center = Position;

            // For example, a non-crate model that is not a wrong-frustum model, with Scale 2 and
            // radius 1, gets radius 2 and real radius 4. IsSmallRadiusModel is true at 0.75 or
            // below.
            this.BoundingSphereRadiusReal = BoundingSphere.Radius * Scale;

            //at this point the real scaled boundingspheres are known
            IsSmallRadiusModel = BoundingSphereRadiusReal <= 0.75f;
        }

        public bool IsWrongFrustumModel;

        public bool IsSmallRadiusModel { get; protected set; }

        #region IChangingPlaceModel Members

        public void SetPosition( Vector3 pos )
        {
            Position = pos;
        }

        public Vector3 GetPosition()
        {
            return Position;
        }

        #endregion

        #region IAudioEmitter Members

        /// <summary>
        /// This explicit implementation reads the same Position field that BasicModel exposes.
        /// </summary>
        Vector3 IAudioEmitter.Position
        {
            get { return Position; }
        }

        public Vector3 Forward
        {
            get;
            set;
        }

        public Vector3 Up
        {
            // Always world up, regardless of Rotation.
            get { return Vector3.Up; }
        }

        public Vector3 Velocity
        {
            get;
            set;
        }

        #endregion
    }
}
