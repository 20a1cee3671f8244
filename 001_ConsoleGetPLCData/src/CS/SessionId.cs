using System;

namespace ConsoleGetPLCData.CS
{
    /// <summary>
    /// Represents the session client identifier which is assigned
    /// when the client connection is accepted.
    /// </summary>
    public class SessionId
    {
        private int _id;

        /// <summary>
        /// Gets the identifier as an <see cref="Int32"/>.
        /// </summary>
        public int ID
        {
            get { return _id; }
        }

        /// <summary>
        /// Constructs a <see cref="SessionId"/> with the
        /// given integer as the identifier.
        /// </summary>
        /// <param name="id">The value for the session client identifier.</param>
        public SessionId(int id)
        {
            _id = id;
        }

        /// <summary>
        /// Determines whether this instance and a specified object,
        /// which must also be a <see cref="SessionId"/> object,
        /// have the same value.
        /// </summary>
        /// <returns>
        /// true if <c>obj</c> is a <see cref="SessionId"/> and its value is the same as this instance; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (null != obj)
            {
                // Two ids are equal exactly when their integers match.
                SessionId other = (SessionId)obj;

                return _id == other._id;
            }
            else if (null == this)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // The integer itself serves as the hash, so ids that compare equal always hash alike
            // and SessionId works as a dictionary or hash-set key.
            return _id;
        }

        /// <summary>
        /// Returns a System.String that represents this instance.
        /// </summary>
        /// <returns>
        /// A System.String whose value is the same as the identifier as a string.
        /// </returns>
        public override string ToString()
        {
            return _id.ToString();
        }
    }
}
