// Stands in for the AWS SDK package AWSSDK.ElasticLoadBalancingV2; talks to the real AWS wire protocol
// (these are the request and response shapes of ELBv2's Query API).
namespace Amazon.ElasticLoadBalancingV2.Model;

using Amazon.Runtime;

/// <summary>A certificate attached to a listener, named by its ACM ARN.</summary>
public sealed class Certificate
{
    public string CertificateArn { get; set; }
}

public sealed class AddListenerCertificatesRequest : AmazonWebServiceRequest
{
    public string ListenerArn { get; set; }
    public List<Certificate> Certificates { get; set; }
}

public sealed class AddListenerCertificatesResponse : AmazonWebServiceResponse;
