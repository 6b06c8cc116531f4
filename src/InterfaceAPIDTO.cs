/*
 * Data contracts for results passed to a business interface and from a platform Web API.
 * InterfaceDealResult derives code and msg from Success and FailMessage, so callers set only those
 * two. WebAPIRetDTO just carries a code, a msg and an untyped response.
 */
using System;
using System.Runtime.Serialization;

namespace AliV2CR
{
    /// <summary>
    /// 接口处理结果
    /// </summary>
    [Serializable]
    [DataContract]
    public class InterfaceDealResult
    {
        /// <summary>
        /// 成功标识
        /// </summary>
        [DataMember]
        public bool Success { set; get; }

        /// <summary>
        /// 失败消息
        /// </summary>
        [DataMember]
        public string FailMessage { set; get; }

        /// <summary>
        /// 返回数据
        /// </summary>
        [DataMember]
        public Object ReturnData { set; get; }

        /// <summary>
        /// 返回实体，在一起时需要此实体，实际返回的是BLLResult
        /// </summary>
        [DataMember]
        public Object BLLResultData { set; get; }

        /// <summary>
        /// 兼容老接口返回3003
        /// </summary>
        [DataMember]
        public string code
        {
            // The empty setter lets a serializer assign the member without error. The value still
            // always follows Success: "0" when true, "3003" otherwise.
            set { }
            get { return Success ? "0" : "3003"; }
        }
        [DataMember]
        public string msg
        {
            set { }
            // With FailMessage "timeout", a failed result reads 业务接口调用失败。[timeout]. With no
            // FailMessage the brackets are left out, and a success gives an empty string.
            get { return Success ? "" : "业务接口调用失败。" + (string.IsNullOrEmpty(FailMessage) ? "" : "[" + FailMessage + "]"); }
        }
    }

    /// <summary>
    /// 平台WebAPI返回结果
    /// </summary>
    [DataContract]
    [Serializable]
    public class WebAPIRetDTO
    {
        [DataMember]
        public string code;
        [DataMember]
        public string msg;
        [DataMember]
        public Object response;
    }
}
